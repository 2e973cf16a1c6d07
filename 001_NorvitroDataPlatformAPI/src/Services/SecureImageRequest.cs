/*
 * ServiceStack request DTOs for the image endpoints: each class binds route segments and query
 * values to its properties by name, and Resize carries optional target dimensions and a background
 * for ImageRequest and ImageURLRequest.
 */
using System.Data.SqlClient;




using ServiceStack;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using ServiceStack.DataAnnotations;

using System.Drawing;

using System.Drawing.Imaging;
using System.Runtime;
using System.Collections.Concurrent;

using Norvitro.DataPlatform.API.Types;



namespace Norvitro.DataPlatform.API.Services
{
    [Route("/api/upload")]
    public class Upload
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// One DTO serves three routes, and each route fills only the path segment it names, either id
    /// or recallid.
    /// </summary>
    [Route("/api/images/")]
    [Route("/api/images/{id}")]
    [Route("/api/images/recallid/{recallid}")]
    public class ImageRequest
    {
        public string id { get; set; }
        public string recallid { get; set; }
        public string filename { get; set; }
        public Resize resize { get; set; }
    }

    [Route("/api/images/resize/{Id}")]
    public class ResizeRequest
    {
        public string Id { get; set; }
        public string Size { get; set; }
    }
    [Route("/api/images/reset")]
    public class Reset
    {
        public Reset() { }
    }

    /// <summary>
    /// The {url*} wildcard lets url capture the rest of the path, slashes included.
    /// </summary>
    [Route("/api/images/url/{url*}")]
    public class ImageURLRequest : IReturn
    {
        public string url { get; set; }
        public Resize resize { get; set; }
    }

    public class Resize
    {
        public int w { get; set; }
        public int h { get; set; }
        public bool stretch { get; set; }
        public ResizeMode mode { get; set; }
        public string bg { get; set; }
        public static string DefaultBG = "#ffffffff";
        /// <summary>
        /// bg is copied from the static DefaultBG at construction, so changing DefaultBG affects
        /// only instances created afterwards.
        /// </summary>
        public Resize()
        {
            bg = DefaultBG;
        }

    }
}
