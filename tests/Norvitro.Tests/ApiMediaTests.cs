/*
 * Integration tests for the API's image, video, OpenSearch and time-zone endpoints, run through
 * the HTTP client of the shared host in ApiFixture. Test images are built in memory by Png and
 * measured back with SizeOf, so most checks compare pixel sizes rather than bytes. Serve starts a
 * small HttpListener on a free port, which gives the endpoints that fetch remote URLs something
 * real to download. The class is in the "hosts" collection, so xUnit runs it one test at a time
 * alongside the other classes in that collection, which matters because the tests write to fixed
 * folders, the host's cache and files in the host folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Norvitro.DataPlatform.API.Services;
using Norvitro.DataPlatform.API.Types;
using ServiceStack;
using ServiceStack.Data;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using Xunit;

namespace Norvitro.Tests
{
    [Collection("hosts")]
    public class ApiMediaTests
    {
        /// <summary>
        /// Shared host fixture injected by xUnit; every test takes its client, base URL and
        /// container from it.
        /// </summary>
        readonly ApiFixture api;

        public ApiMediaTests(ApiFixture api)
        {
            this.api = api;
        }

        /// <summary>
        /// Returns PNG bytes for a width×height bitmap cleared to a single colour.
        /// </summary>
        static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var ms = new MemoryStream())
            {
                Graphics.FromImage(bitmap).Clear(Color.Blue);
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Decodes PNG bytes and returns their pixel size; a response that isn't an image makes
        /// Image.FromStream throw, which fails the test.
        /// </summary>
        static Size SizeOf(byte[] png)
        {
            using (var image = Image.FromStream(new MemoryStream(png)))
                return image.Size;
        }

        /// <summary>Serves the given bytes at http://localhost:port/ for a few requests.</summary>
        static string Serve(byte[] content, string contentType)
        {
            // Each server gets its own port, so one test can run several of them at once, as the
            // image and video checks do.
            int port = Net.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    // Answers every request with the same body and content type until the listener
                    // fails; the exception ends the loop quietly, and the background flag keeps
                    // the thread from holding the test process open.
                    while (true)
                    {
                        var context = listener.GetContext();
                        context.Response.ContentType = contentType;
                        context.Response.OutputStream.Write(content, 0, content.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return "localhost:" + port;
        }

        [Fact]
        public void UploadStoresTheImageAndItsSizedCopies()
        {
            var png = Png(40, 20);
            // The unique name keeps a file left by an earlier run from satisfying the checks.
            string name = "photo" + Guid.NewGuid().ToString("N") + ".png";
            var form = new MultipartFormDataContent();
            form.Add(new ByteArrayContent(png), "file", name);
            var client = api.Client();
            // The test expects the redirect status itself, so the fixture's client must not follow
            // redirects.
            Assert.Equal(HttpStatusCode.Found, client.PostAsync("/api/upload", form).Result.StatusCode);

            // Halving both sides keeps the 2:1 ratio of the 40x20 upload, so exactly 20x10 comes
            // back.
            var resized = client.GetByteArrayAsync("/api/images/resize/" + name + "?Size=20x10").Result;
            Assert.Equal(new Size(20, 10), SizeOf(resized));
            // Stored copies are named by the lowercase hex MD5 of the uploaded bytes rather than
            // by the upload name, and a 320x480 copy is expected to exist as soon as the upload
            // returns.
            string hash = string.Concat(MD5.Create().ComputeHash(png).Select(b => b.ToString("x2")));
            Assert.True(File.Exists(Path.Combine(@"c:\temp\dataplatform\uploads", "320x480", hash + ".png")));
            // An unknown name answers 404 rather than a placeholder, unlike the asset routes
            // below.
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("/api/images/resize/missing").Result.StatusCode);
        }

        [Fact]
        public void ResetClearsTheUploadsAndImportsThePresetUrls()
        {
            var png = Png(8, 8);
            // The preset list sits in the host's folder and names one URL served locally; reset is
            // expected to empty the uploads folder and then download each listed URL into it.
            string presets = PathUtils.MapHostAbsolutePath("~/preset-urls.txt");
            File.WriteAllText(presets, "http://" + Serve(png, "image/png") + "/preset.png\n");
            try
            {
                Assert.Equal(HttpStatusCode.Found, api.Client().GetAsync("/api/images/reset").Result.StatusCode);
            }
            finally
            {
                // Deleted in finally so later tests and runs don't import this URL again.
                File.Delete(presets);
            }
            string hash = string.Concat(MD5.Create().ComputeHash(png).Select(b => b.ToString("x2")));
            // Directory.GetFiles lists only the top level, so sized copies in subfolders don't
            // count; exactly one file, named by the MD5 of the served bytes, shows both that the
            // folder was cleared and that the import happened.
            Assert.Equal(new[] { hash + ".png" }, Directory.GetFiles(@"c:\temp\dataplatform\uploads").Select(Path.GetFileName));
        }

        [Fact]
        public void AssetImagesAreServedInEachResizeModeOrAsPlaceholder()
        {
            // A fresh root under the temp folder, which the AssetConfig table below sets as the
            // asset root path.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string id = "abc" + Guid.NewGuid().ToString("N");
            // The file goes under Image/<first three characters of the id>/<id>/, the layout the
            // asset lookup is expected to read.
            Directory.CreateDirectory(Path.Combine(root, "Image", "abc", id));
            File.WriteAllBytes(Path.Combine(root, "Image", "abc", id, "pic.png"), Png(40, 20));
            using (var db = api.Host.Container.Resolve<IDbConnectionFactory>().OpenDbConnection())
            {
                db.CreateTableIfNotExists<AssetConfig>();
                db.CreateTableIfNotExists<Asset>();
                // Save inserts or updates the rootpath row, so a value left by another run is
                // replaced.
                db.Save(new AssetConfig { parameter = "rootpath", Value = root });
                db.Insert(new Asset { Id = id, FileName = "pic.png" });
            }
            // The root path is cached under asset_rootpath; removing that entry makes the next
            // request read the new value from the table.
            api.Host.GetCacheClient().Remove("asset_rootpath");
            var client = api.Client();
            // Worked sizes for the 40x20 image: no resize keeps 40x20; the default mode fits it
            // inside 20x20 keeping the ratio, giving 20x10; stretch ignores the ratio and gives
            // 20x20; scalecenter returns the whole 30x30 box with the bg colour around the image.
            Assert.Equal(new Size(40, 20), SizeOf(client.GetByteArrayAsync("/api/images/" + id).Result));
            Assert.Equal(new Size(20, 10), SizeOf(client.GetByteArrayAsync("/api/images/" + id + "?resize={w:20,h:20}").Result));
            Assert.Equal(new Size(20, 20), SizeOf(client.GetByteArrayAsync("/api/images/" + id + "?resize={w:20,h:20,mode:stretch}").Result));
            Assert.Equal(new Size(30, 30), SizeOf(client.GetByteArrayAsync("/api/images/" + id + "?resize={w:30,h:30,mode:scalecenter,bg:ff0000}").Result));
            // An unknown id returns a 64x64 placeholder image instead of an error.
            Assert.Equal(new Size(64, 64), SizeOf(client.GetByteArrayAsync("/api/images/missing").Result));

            string wide = Path.Combine(root, "wide.png"), tall = Path.Combine(root, "tall.png");
            File.WriteAllBytes(wide, Png(40, 20));
            File.WriteAllBytes(tall, Png(20, 40));
            // By filename, a wide image fits the 20x20 box as 20x10 and a tall one as 10x20.
            Assert.Equal(new Size(20, 10), SizeOf(client.GetByteArrayAsync("/api/images/?filename=" + Uri.EscapeDataString(wide) + "&resize={w:20,h:20}").Result));
            Assert.Equal(new Size(10, 20), SizeOf(client.GetByteArrayAsync("/api/images/?filename=" + Uri.EscapeDataString(tall) + "&resize={w:20,h:20}").Result));
            // A file outside the configured root gets the placeholder, so filename lookups stay
            // confined to the root.
            string outside = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(outside, Png(40, 20));
            Assert.Equal(new Size(64, 64), SizeOf(client.GetByteArrayAsync("/api/images/?filename=" + Uri.EscapeDataString(outside) + "&resize={w:20,h:20}").Result));
        }

        [Fact]
        public void RemoteImagesAndVideosAreFetchedAndLocalVideosServed()
        {
            var client = api.Client();
            api.Host.GetCacheClient().Set("media:allowedhosts", "localhost");
            string imageHost = Serve(Png(40, 20), "image/png");
            var image = client.GetAsync("/api/images/url/" + imageHost + "/pic.png?resize={w:10,h:10}").Result;
            Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);
            // The served 40x20 image fitted into 10x10 keeps its ratio and becomes 10x5.
            Assert.Equal(new Size(10, 5), SizeOf(image.Content.ReadAsByteArrayAsync().Result));
            // From the unlisted host a square image comes back instead of the served one, so
            // fitting leaves it at 10x10.
            Assert.Equal(new Size(10, 10), SizeOf(client.GetByteArrayAsync("/api/images/url/" + imageHost.Replace("localhost", "127.0.0.1") + "/pic.png?resize={w:10,h:10}").Result));

            var video = new byte[] { 0, 0, 0, 24, 102, 116, 121, 112 };
            string videoHost = Serve(video, "video/mp4");
            // Video from an allowed host passes through byte for byte.
            Assert.Equal(video, client.GetByteArrayAsync("/api/video/url/" + videoHost + "/clip.mp4").Result);
            // From an unlisted host the default video file is returned instead.
            Assert.Equal(File.ReadAllBytes(DefaultFiles.DEFAULT_VIDEO), client.GetByteArrayAsync("/api/video/url/" + videoHost.Replace("localhost", "127.0.0.1") + "/clip.mp4").Result);

            // A URL starting with ~ is read from the application folder and served from disk with
            // a video/mp4 type.
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "media"));
            File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "media", "local.mp4"), video);
            var local = client.GetAsync("/api/video/url/~/media/local.mp4").Result;
            Assert.Equal("video/mp4", local.Content.Headers.ContentType.MediaType);
            Assert.Equal(video, local.Content.ReadAsByteArrayAsync().Result);
            // An empty URL also falls back to the default video.
            Assert.Equal(File.ReadAllBytes(DefaultFiles.DEFAULT_VIDEO), client.GetByteArrayAsync("/api/video/url/").Result);

            // Wrap fetches nothing; it redirects to the player page, with the target given an http
            // scheme and passed as the url query value.
            var wrap = client.GetAsync("/api/video/wrap/youtube.com/watch").Result;
            Assert.Equal(HttpStatusCode.Found, wrap.StatusCode);
            Assert.Equal(api.BaseUrl + "/players/video?url=http://youtube.com/watch", Uri.UnescapeDataString(wrap.Headers.Location.ToString()));
        }

        [Fact]
        public void OpenSearchDescriptionsAreFilledIn()
        {
            var client = api.Client();
            // The options value is copied into the template, and the & before q is written as
            // &amp; in the XML.
            var xml = client.GetStringAsync("/api/opensearch/help?options=x").Result;
            Assert.Contains("template=\"" + api.BaseUrl + "/api/help/{searchTerms}?options=x&amp;q={searchTerms}\"", xml);
            // Quote and angle-bracket characters in options must come back unchanged from the
            // parsed attribute, which shows they were escaped inside it instead of ending it.
            xml = client.GetStringAsync("/api/opensearch/help?options=" + Uri.EscapeDataString("\"/><b>")).Result;
            Assert.Equal(api.BaseUrl + "/api/help/{searchTerms}?options=\"/><b>&q={searchTerms}", (string)System.Xml.Linq.XDocument.Parse(xml).Root.Elements().Last().Attribute("template"));
            // An encoded ../ in the name answers 404 rather than being followed as a relative
            // path.
            Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("/api/opensearch/..%2F..%2Fsecret").Result.StatusCode);
        }

        [Fact]
        public void TimeZonesAreListedConvertedAndNamed()
        {
            var client = api.Client();
            // The list pairs each zone id with a second string, with IANA ids such as
            // Europe/Berlin as the first item.
            var zones = JsonSerializer.DeserializeFromString<List<Tuple<string, string>>>(client.GetStringAsync("/api/timezones").Result);
            Assert.Contains(zones, z => z.Item1 == "Europe/Berlin");
            // The id is URL-encoded because it contains a slash; Tokyo has no daylight saving, so
            // the +9 hour offset holds all year.
            var now = JsonSerializer.DeserializeFromString<DateTimeOffset>(client.GetStringAsync("/api/timezones/Asia%2FTokyo").Result);
            Assert.Equal(TimeSpan.FromHours(9), now.Offset);
            // The microsoft route accepts Windows zone ids.
            Assert.Contains("\"Id\":\"Eastern Standard Time\"", client.GetStringAsync("/api/timezone/Eastern%20Standard%20Time/microsoft/").Result);
            // The same abbreviation is expected from an IANA id through the generic JSON route and
            // from the matching Windows id.
            Assert.Equal("\"CET\"", client.GetStringAsync("/json/reply/TimezoneAbreviationRequest?TimezoneName=Europe%2FBerlin").Result);
            Assert.Equal("\"CET\"", client.GetStringAsync("/api/timezone/W.%20Europe%20Standard%20Time/abbreviation/").Result);
            // The static helpers behind these routes are also called directly.
            Assert.Equal("EST", TimezoneService.GetTimezoneAbbreFromName("Eastern Standard Time"));
            Assert.Equal("Eastern Standard Time", TimezoneService.GetTimezoneInfoFromName("Eastern Standard Time").Id);
        }
    }
}
