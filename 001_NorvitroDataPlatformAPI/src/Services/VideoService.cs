/*
 * Serves videos named by a URL. The wrap route redirects the browser to the video player page with
 * the URL normalised and encoded. The URL route returns the video itself: a local file for paths
 * starting with '~', otherwise the downloaded remote content. Missing input, rejected targets and
 * most failures fall back to the default video file.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using ServiceStack;
using Norvitro.DataPlatform.API.Types;
using ServiceStack.Logging;
using ServiceStack.Web;
using ServiceStack.Text;

namespace Norvitro.DataPlatform.API.Services
{
    [Route("/api/video/url/")]
    [Route("/api/videos/url/")]
    [Route("/api/video/url/{url*}")]
    [Route("/api/videos/url/{url*}")]
    public class VideoURLRequest : IReturn<HttpResult>
    {
        /// <summary>
        /// Gets or sets the URL (without HTTP://)
        /// </summary>
        public string url { get; set; }
    }

    [Route("/api/video/wrap/")]
    [Route("/api/videos/wrap/")]
    [Route("/api/video/wrap/{url*}")]
    [Route("/api/videos/wrap/{url*}")]
    public class VideoURLWrapRequest : IReturn<HttpResult>
    {/// <summary>
     /// Gets or sets the URL (without HTTP://)
     /// </summary>
        public string url { get; set; }
    }

    public class VideoService : AssetService
    {
        public HttpResult Get(VideoURLWrapRequest request)
        {
            if (!request.url.HasValue())
            {
                return new HttpResult(new FileInfo(DefaultFiles.DEFAULT_VIDEO));
            }
            string url = request.url;
            // Uses 'http:' when the URL contains it, else 'https:' when that appears, else 'http:'
            // for URLs without a scheme.
            string redirect_protocol = (url.Contains("http:") ? "http:" : (url.Contains("https:") ? "https:" : "http:"));
            if (!url.StartsWith(redirect_protocol + "//") && !url.StartsWith("~"))
            {
                if (url.StartsWith(redirect_protocol + "/"))
                    url = url.Replace(redirect_protocol + "/", redirect_protocol + "//");
                else
                    url = redirect_protocol + "//" + url;
            }
            // The tilde is removed and the URL is encoded into the player's query string; Redirect
            // writes the response, so null is returned.
            Response.Redirect(Request.GetBaseUrl() + "/players/video?url="+ url.Replace("~","").UrlEncode());
            return null;
        }

        /// <summary>
        /// Every response from this handler, including the default file, carries the video/mp4
        /// content type.
        /// </summary>
        [AddHeader(ContentType = "video/mp4")]
        public HttpResult Get(VideoURLRequest request)
        {
            try
            {
                if (!request.url.HasValue())
                {
                    return new HttpResult(new FileInfo(DefaultFiles.DEFAULT_VIDEO));
                }
                string url = request.url;
                string redirect_protocol = (url.Contains("http:") ? "http:" : (url.Contains("https:") ? "https:" : "http:"));
                if (!url.StartsWith(redirect_protocol + "//") && !url.StartsWith("~"))
                {
                    if (url.StartsWith(redirect_protocol+"/"))
                        url = url.Replace(redirect_protocol + "/", redirect_protocol + "//");
                    else
                        url = redirect_protocol + "//" + url;
                }
                if (url.StartsWith("~"))
                {
                    // The cache is keyed by the '~' path itself and holds the resolved file for
                    // one minute.
                    var _file= Cache.Get<FileInfo>(url);
                    if (_file==null)
                    {
                        var rootPath = ServiceStackHost.Instance.ResolvePhysicalPath("", Request);
                        // '~/media/a.mp4' resolves to the root path followed by media and a.mp4,
                        // joined with the platform's directory separator.
                        _file = new FileInfo(rootPath + url.Replace("~", "").Replace('/', Path.DirectorySeparatorChar));
                        // A path that IsInsideFolder rejects gets the default video and is not
                        // cached.
                        if (!IsInsideFolder(rootPath, _file.FullName))
                        {
                            return new HttpResult(new FileInfo(DefaultFiles.DEFAULT_VIDEO));
                        }
                        Cache.Set<FileInfo>(url, _file, TimeSpan.FromMinutes(1));
                    }
                    return new HttpResult(_file);
                }
                // Any remaining '~' is replaced by the request's base URL, then the whole target
                // is URL-decoded before MayFetch checks it.
                string target = url.Replace("~", Request.GetBaseUrl()).UrlDecode();
                if (!MayFetch(target))
                {
                    return new HttpResult(new FileInfo(DefaultFiles.DEFAULT_VIDEO));
                }
                var webRequest = (HttpWebRequest)WebRequest.Create(target);
                webRequest.Method = "GET";
                WebResponse webResponse = webRequest.GetResponse();
                using (var responseStream = webResponse.GetResponseStream())
                {
                    var memoryStream = new MemoryStream();
                    responseStream.CopyTo(memoryStream);
                    // Rewinds the copy so the result is read from its start; left at the end, the
                    // body would be empty.
                    memoryStream.Position = 0;
                    return new HttpResult(memoryStream);
                }
            }
            catch (UriFormatException)
            {
            }
            catch (NotSupportedException)
            {

            }
            catch (System.Security.SecurityException)
            {

            }
            catch (Exception ex)
            {
                // Only unexpected errors are written to the console, while the three kinds above
                // are dropped silently, and every case ends with the default video.
                Console.WriteLine(ex.Dump());
            }

            return new HttpResult(new FileInfo(DefaultFiles.DEFAULT_VIDEO));
        }
    }
}
