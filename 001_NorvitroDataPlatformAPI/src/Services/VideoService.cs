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


}
