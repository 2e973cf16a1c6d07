/*
 * Stores uploaded or fetched images on local disk and serves them back, resized on request.
 * Uploads go through WriteImage, which names each file by its client name or its MD5 hash. It then
 * writes a 100-pixel thumbnail and one copy per ImageSizes entry, each made by calling
 * Get(ResizeRequest) on the file just saved, so the original must be written first.
 * Get(ImageRequest) and Get(ImageURLRequest) read assets, asset-root files or remote URLs, hand
 * the loading to CacheTouch under a string key, and shape the result with ResizeImage. Any failure
 * yields the generated DefaultImage.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using ServiceStack;
using Norvitro.DataPlatform.API.Types;
using ServiceStack.Configuration;

// -----------------------
// ---- Data Services ---
// -----------------------
namespace Norvitro.DataPlatform.API.Services
{
    public class ImageService : AssetService
    {
        /// <summary>
        /// Root for saved originals; each ImageSizes entry becomes a subfolder of it, such as
        /// uploads\320x480, holding copies named by hash.
        /// </summary>
        private readonly string UploadsDir = @"c:\temp\dataplatform\uploads";
        private readonly string ThumbnailsDir = @"c:\temp\dataplatform\uploads\thumbnails";
        /// <summary>
        /// Each entry is a WIDTHxHEIGHT string; Get(ResizeRequest) splits it on 'x', while
        /// WriteImage and Reset use it as a folder name.
        /// </summary>
        private readonly System.Collections.Generic.List<string> ImageSizes = new [] { "320x480", "640x960", "768x1024" }.ToList();

        /// <summary>
        /// Side of the thumbnail box in pixels; ResizeStream covers the box, so a 400x200 image
        /// becomes 200x100, not 100x50.
        /// </summary>
        private const int ThumbnailSize = 100;

        

        //
        // UPLOAD IMAGE
        //

        public object Post(Upload request)
        {
            // An image fetched from a URL is stored under its MD5 hash, because the empty file
            // name sends WriteImage down the hash branch.
            if (request.Url != null && MayFetch(request.Url))
            {
                using (var ms = new MemoryStream(request.Url.GetBytesFromUrl()))
                {
                    WriteImage(ms, "");
                }
            }

            // Zero-length parts are skipped, and each file has its own try so that one unreadable
            // image does not stop the rest.
            foreach (var uploadedFile in base.Request.Files.Where(uploadedFile => uploadedFile.ContentLength > 0))
            {
                try
                {
                    using (var ms = new MemoryStream())
                    {
                        // WriteTo leaves the position at the end; WriteImage rewinds the stream
                        // before hashing and decoding.
                        uploadedFile.WriteTo(ms);
                        WriteImage(ms, uploadedFile.FileName);
                    }
                }
                catch (Exception) { }
            }

            // The caller is always redirected to the root page, whether or not any image was
            // stored.
            object result = HttpResult.Redirect("/");
            return result;
        }


        /// <param name="ms">A MemoryStream with an image in it.</param>
        /// <param name="filename"></param>
        private void WriteImage(Stream ms, String filename)
        {
            // The stream may arrive positioned at its end, and MD5 hashes from the current
            // position, so it is rewound first.
            ms.Position = 0;
            String hash = GetMd5Hash(ms);
            // Hashing read the stream to its end, so it is rewound again before Image.FromStream
            // decodes it.
            ms.Position = 0;

            // Path.GetFileName drops any folders sent by the client, and ".png" is always
            // appended, so "photo.jpg" is stored as "photo.jpg.png" and an unnamed upload as
            // "<hash>.png".
            String fname = ((String.IsNullOrEmpty(filename)) ? hash : Path.GetFileName(filename)) + ".png";

            using (Image img = Image.FromStream(ms))
            {
                try
                {
                    // The original is saved first because the sized copies below are read back
                    // from this file by Get(ResizeRequest).
                    img.Save(AssertDir(UploadsDir).CombineLocalPath(fname));
                }
                catch (Exception) { }

                try
                {
                    Stream resize = ResizeStream(img, ThumbnailSize, ThumbnailSize);
                    // The thumbnail keeps the original's file name but goes in the thumbnails
                    // folder.
                    File.WriteAllBytes(AssertDir(ThumbnailsDir).CombineWith(fname), resize.ReadFully());
                    // Sized copies are always named by hash, even when the original used the
                    // client's file name; GetFileNameWithoutExtension strips the added ".png" so
                    // that Get finds the original.
                    ImageSizes.ForEach(x => 
                        File.WriteAllBytes(AssertDir(UploadsDir.CombineWith(x)).CombineWith(hash + ".png"), 
                        Get(new ResizeRequest { Id = Path.GetFileNameWithoutExtension(fname), Size = x}).ReadFully()));
                }

                catch (Exception) { }
            }
        }

        //
        // RESIZE IMAGE
        //

        [AddHeader(ContentType = "image/png")]
        public Stream Get(ResizeRequest request)
        {
            // Only files directly in UploadsDir are served; Id is the file name without its ".png"
            // suffix.
            var filePath = UploadsDir.CombineWith(request.Id + ".png");
            if (request.Id == null || !File.Exists(filePath))
                throw HttpError.NotFound(request.Id + " was not found");

            using (var fs = File.OpenRead(filePath))
            {
                using (var img = Image.FromStream(fs))
                {
                    // Size "640x960" gives 640 and 960; a missing part keeps the stored dimension,
                    // so "640" sets only the width target.
                    var size = request.Size == null ? null : request.Size.Split('x');
                    var width = img.Width;
                    var height = img.Height;
                    if (size != null && size.Length > 0)
                        int.TryParse(size[0], out width);
                    if (size != null && size.Length > 1)
                        int.TryParse(size[1], out height);

                    // ResizeStream encodes into its own MemoryStream, so the returned stream
                    // outlives the disposal of the file and the image.
                    return ResizeStream(img, width, height);
                }
            }
        }


        //
        // UTILS
        //

        public static string GetMd5Hash(Stream stream)
        {
            // Hashes from the stream's current position to its end; the result is 32 lowercase hex
            // characters, two per byte.
            var hash = MD5.Create().ComputeHash(stream);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }

        public static Stream ResizeStream(Image img, int newWidth, int newHeight)
        {
            // When the sizes already match, scaling is skipped but the image is still re-encoded
            // as PNG.
            if (newWidth != img.Width || newHeight != img.Height)
            {
                var widthScale = (double)newWidth / img.Width;
                var heightScale = (double)newHeight / img.Height;
                // The larger scale makes the result cover the target box: 400x200 into 640x960
                // gives scales 1.6 and 4.8, so the result is 1920x960.
                var scaleFactor = Math.Max(widthScale, heightScale);
                var width = (int)(img.Width * scaleFactor);
                var height = (int)(img.Height * scaleFactor);

                var newImg = new Bitmap(width, height);
                Graphics.FromImage(newImg).DrawImage(img, 0, 0, width, height);

                img = newImg;
            }

            var ms = new MemoryStream();
            img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // The stream is rewound so the caller reads it from the start; the caller owns the
            // stream.
            ms.Position = 0;
            return ms;
        }

        public static Image Crop(Image Image, int newWidth, int newHeight, int startX = 0, int startY = 0)
        {
            // The crop size is clamped to the source size; startX and startY are used as given.
            if(Image.Height < newHeight)
                newHeight = Image.Height;

            if(Image.Width < newWidth)
                newWidth = Image.Width;

            // The output is 24-bit RGB at 72 dpi, so it has no alpha channel.
            using (var bmp = new Bitmap(newWidth, newHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                bmp.SetResolution(72, 72);
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(Image, new System.Drawing.Rectangle(0, 0, newWidth, newHeight), startX, startY, newWidth, newHeight, GraphicsUnit.Pixel);
                    
                    var ms = new MemoryStream();
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    // The source image is disposed here, so callers must not use it after Crop;
                    // the returned image is decoded from the PNG bytes in ms.
                    Image.Dispose();

                    System.Drawing.Image FinalImage = System.Drawing.Image.FromStream(ms);
                    return FinalImage;
                }
            }
        }//eof crop

        public object Any(Reset request)
        {
            // Only files directly in each folder are deleted; the size subfolders stay in place
            // and are emptied on the next line.
            Directory.GetFiles(AssertDir(UploadsDir)).ToList().ForEach(File.Delete);
            Directory.GetFiles(AssertDir(ThumbnailsDir)).ToList().ForEach(File.Delete);
            
            ImageSizes.ForEach(x => Directory.GetFiles(AssertDir(UploadsDir.CombineWith(x))).ToList().ForEach(File.Delete));
            

            // Each line of preset-urls.txt is trimmed, fetched and stored through WriteImage under
            // its hash, after all the deletions above.
            File.ReadAllLines(PathUtils.MapHostAbsolutePath("~/preset-urls.txt"))
                    .ToList()
                    .ForEach(url => WriteImage(new MemoryStream(url.Trim().GetBytesFromUrl()), ""));
            return HttpResult.Redirect("/");
        }

        // creates the directory if it doesn't exist and returns its path
        private static string AssertDir(string dirPath)
        {
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            return dirPath;
        }
        //
        // NEW METHODS
        
        /// <summary>
        /// Returns an image from an asset or a local file, optionally resized
        /// </summary>
        /// <param name="request"></param>
        /// <returns>An ImageResult holding the image</returns>
        public ImageResult Get(ImageRequest request)  
        {
            // Key priority is id, then filename with backslashes turned into colons, then
            // recallid, else an empty string, so requests that carry none of these share one key.
            string imageKey = request.id.HasValue() ? request.id : request.filename.HasValue() ? request.filename.Replace("\\", ":") : request.recallid.HasValue() ? request.recallid : "";
            if (request.resize == null)
            {
                string cacheKey = "imagerequest:" + imageKey;

                // CacheTouch gets the key, a ten-minute span and a factory that runs GetImage.
                var img = CacheTouch(cacheKey, TimeSpan.FromMinutes(10),
                    () => GetImage(request));

                return new ImageResult(img);
            }

            else
            {
                // The resize settings serialized as JSON are appended so that each size of the
                // same image gets its own key, and colons are removed from the combined text.
                var cacheKey = UrnId.Create<System.Drawing.Image>((imageKey + request.resize.ToJson()).Replace(":", ""));
                var img = CacheTouch(cacheKey, TimeSpan.FromMinutes(10),
                    () => GetImage(request));

                return new ImageResult(img);
            }
        }

        private Image GetImage(ImageRequest request)
        {
            try
            {

                // ASSET ID (DataPlatform)
                if (request.id.HasValue())
                {
                    // A missing asset file returns the default image instead of throwing.
                    var path = GetAssetPath(request.id, ASSET_TYPES.Image);

                    if (!File.Exists(path))
                        return DefaultImage();

                    // Image.FromFile keeps the file open for as long as the image lives.
                    Image assetimg = Image.FromFile(path);
                    if (assetimg != null)
                    {
                        return ResizeImage(assetimg, request.resize);
                    }
                }
                // ACTUAL FILE NAME
                else if (request.filename.HasValue())
                {
                    // actual file name, inside the asset root folder only
                    var root = GetAssetRootPath();
                    // GetFullPath resolves ".." segments before the folder check, so "..\x.png" is
                    // judged by where it actually points.
                    var filename = Path.GetFullPath(Path.Combine(root, request.filename));
                    if (!IsInsideFolder(root, filename) || !File.Exists(filename))
                        return DefaultImage();

                    Image img = Image.FromFile(filename);
                    if (img != null)
                    {
                        return ResizeImage(img, request.resize);
                    }
                }
            }
            catch (Exception ex)
            {
                // A load error is written to the console and falls through to the default image
                // below; recallid requests also end there, because neither branch handles them.
                Console.WriteLine("Exception in ImageService:GetImage(" + request.id + ")" + Environment.NewLine + ex.Message );
            }

            return DefaultImage();
        }//eof getimage

        // might belong in a separate ImageAssetService.cs
        /// <summary>
        /// Retrieve an image from an image-asset using its Guid based asset-id
        /// </summary>
        /// <param name="assetID"></param>
        /// <returns></returns>
        private HttpResult GetImage(string assetID)
        {
            // An empty id yields the file at DefaultFiles.DEFAULT_IMAGE rather than a generated
            // image.
            if (assetID.IsNullOrEmpty())
                return DefaultImageFile();

            var path = GetAssetPath(assetID, ASSET_TYPES.Image);

            if (File.Exists(path))
            {
                // The file is always labelled image/png, whatever its actual format.
                return new HttpResult((new FileInfo(path)), "image/png", false);
            }

            return DefaultImageFile();
        }//eof get imageasset from disk

        public ImageResult Get(ImageURLRequest request)
        {
            // An empty url returns a generated placeholder sized by request.resize, or 64x64 when
            // resize is null.
            if (!request.url.HasValue())
            {
                return new ImageResult(DefaultImage(request.resize));
            }

            var url = request.url;
            // The scheme is chosen by substring match; a url containing neither "http:" nor
            // "https:" is treated as http.
            var prefix = url.Contains("http:") ? "http:" : url.Contains("https:") ? "https:" : "http:";
            var cacheKey = UrnId.Create<ImageURLRequest>(url.Replace(prefix + "/", "").Replace(":", ""));
            
            var img = CacheTouch(cacheKey, TimeSpan.FromMinutes(10),
                () => GetURLImage(url, prefix, cacheKey) );

            // The cache holds the unresized image, so one cached fetch serves every requested
            // size.
            return new ImageResult( ResizeImage(img, request.resize) );


        }//eof get image url request

        // gets an image from a URL
        private Image GetURLImage(String url, String prefix, string cacheKey)
        {
            // ensure double slashes after http: or if users passes \\ ensure its two seperately..got to be flexible
            if (!url.StartsWith(prefix + "//"))
            {
                if (url.StartsWith(prefix + "/"))
                    url = url.Replace(prefix + "/", prefix + "//");
                else
                    url = prefix + "//" + url;
            }
            // The check runs on the normalized url, after the scheme has been added.
            if (!MayFetch(url))
                return DefaultImage();

            // The loop condition compares i before incrementing it, so it passes for i = 0 through
            // 3 and the request can run up to five times; every caught error moves on to the next
            // try.
            var maxTries = 3;
            var i = 0;
            do
            {

                try
                {
                    var httpRequest = (HttpWebRequest)WebRequest.Create(url);
                    using (var httpResponse = httpRequest.GetResponse())
                    {
                        // the image keeps a copy of the body, so the response can be closed
                        var body = new MemoryStream();
                        httpResponse.GetResponseStream().CopyTo(body);
                        // this will cache the image into this app but url's are generally pretty expensvie to go grab
                        return Image.FromStream(body, true);
                    }
                }
                catch (ArgumentException ex)
                {
                    // Image.FromStream throws ArgumentException for data it cannot decode; this is
                    // logged with the exception and the fetch is tried again.
                    ServiceStack.Logging.LogManager.LogFactory.GetLogger(GetType()).Error("error fetching " + url, ex);
                    continue;
                }
                catch (WebException)
                {
                    // Web errors are logged without the exception details.
                    ServiceStack.Logging.LogManager.LogFactory.GetLogger(GetType()).Error("error fetching " + url);
                    continue;
                }//eof attempt to get the image
                catch (Exception ex)
                {
                    ServiceStack.Logging.LogManager.LogFactory.GetLogger(GetType()).Error("error fetching " + url, ex);
                    continue;
                }
            } while (i++ <= maxTries);


            // if we're here the image could not be fetched, so return a default image
            return DefaultImage();
        }//eof get urlimagestream


        /// <summary>
        /// The source image is left undisposed; when resize is set, the result is a newly drawn
        /// bitmap.
        /// </summary>
        protected System.Drawing.Image ResizeImage(Image image, Resize resize)
        {
            // A null resize returns the same instance, not a copy.
            if (resize == null) return image;

            int width = 0;
            int height = 0;

            float ratio = 1;

            int w = resize == null ? 0 : resize.w;
            int h = resize == null ? 0 : resize.h;

            // When neither side is set, the ratio stays 1 and the image is redrawn at its own
            // size.
            if (w <= 0 && h <= 0)
            {
                // nothing to do
            }

            else if (w > 0 && h > 0)
            {
                // width and height defined already
                var rW = (float)w / image.Width;
                var rH = (float)h / image.Height;
                // Stretch sets the ratio to 0 as a signal to use w and h as given; otherwise the
                // smaller ratio fits the box, so 400x200 into 100x100 gives 0.25 and a 100x50
                // result.
                ratio = (resize.mode == ResizeMode.stretch) ? 0 : Math.Min(rW, rH);
            }

            else  // one of them is defined
            {
                if (w != 0)
                {

                    var f1 = (float)w / image.Width;
                    var f2 = 1f;
                    // Capping the ratio at 1 means a single given side never enlarges: w 800 on a
                    // 400-wide image keeps 400x200, while w 200 gives 0.5 and 200x100.
                    ratio = Math.Min(f1, f2);
                }

                if (h != 0)
                {
                    var f1 = 1f;
                    var f2 = (float)h / image.Height;
                    ratio = Math.Min(f1, f2);
                }

            }

            // A ratio of 0 arises only from stretch, so the given w and h are used directly.
            width = (ratio == 0) ? resize.w : (int)Math.Round(image.Width * ratio);
            height = (ratio == 0) ? resize.h : (int)Math.Round(image.Height * ratio);

            Bitmap targetImg = null;

            // Scale and stretch draw onto a bitmap of exactly the computed size; SourceCopy writes
            // source pixels, alpha included, without blending.
            if (resize == null || resize.mode == ResizeMode.scale || resize.mode == ResizeMode.stretch)
            {
                targetImg = new Bitmap(width, height);
                Graphics g = Graphics.FromImage(targetImg);
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.DrawImage(image, 0, 0, width, height);
            }


            else
  if (resize.mode == ResizeMode.scalecenter)
            {
                // Scalecenter makes the canvas the full requested box and letterboxes the fitted
                // image inside it.
                targetImg = new Bitmap(resize.w, resize.h);
                Graphics g = Graphics.FromImage(targetImg);
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;

                // if we don't have a valid target bg color, set it to default
                if (string.IsNullOrEmpty(resize.bg))
                    resize.bg = Resize.DefaultBG;

                // if color referenced using hex shortcat add missing #

                if (resize.bg[0] != '#')
                    resize.bg = "#" + resize.bg;

                // resize.bg was defaulted and given a # in place above, so that change stays on
                // the request's Resize object; the colour fills the whole box before the image is
                // drawn on top.
                g.FillRectangle(new SolidBrush(ColorTranslator.FromHtml(resize.bg)), 0, 0, resize.w, resize.h);

            // center the origin
                var x = (resize.w - width) / 2;
                // For 400x200 into 100x100 the fitted size is 100x50, so x = 0 and y = 25, which
                // centres the image vertically.
                var y = (resize.h - height) / 2;

                g.DrawImage(image, x, y, width, height);
            }


            return targetImg;
        }//eof rsz image


        protected HttpResult DefaultImageFile(Resize resize = null)
        {
            // Serves the file at DefaultFiles.DEFAULT_IMAGE as PNG, whatever resize holds.
            return new HttpResult(new FileInfo(Norvitro.DataPlatform.API.Types.DefaultFiles.DEFAULT_IMAGE), "image/png", false);
        }
        
        protected Image DefaultImage(Resize resize = null)
        {
            
            // Without resize the placeholder is 64x64; with resize it takes w and h as given.
            var w = (resize == null ? 64 : resize.w);
            var h = (resize == null ? 64 : resize.h);

            Bitmap img = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // The canvas is cleared to transparent and given a one-pixel border in half-opaque
            // white; drawing to w-1 and h-1 keeps the right and bottom edges inside the bitmap.
            using (var graphics = System.Drawing.Graphics.FromImage(img))
            {
                // clear the bg
                graphics.Clear(System.Drawing.Color.Transparent);
                // place a border around it
                graphics.DrawRectangle(new Pen(Color.FromArgb(128, Color.White)), 0, 0, w-1, h-1);
            }

            return img;
        }

        // old functions
        /// <summary>
        /// Generates an image response with a ImageResult object.
        /// </summary>
        /// <param name="request"></param>
        /// <returns>An ImageResult instance.</returns>
        public object Execute(ImageRequest request)
        {
            // Always answers with a 10x10 solid red PNG, whatever the request holds.
            var img = new Bitmap(10, 10);

            using (var graphics = Graphics.FromImage(img))
            {
                graphics.Clear(Color.Red);
            }

            //Returning an ImageResult in the Service sends an image back with the default image content-type

            return new ImageResult(img);
        }//eof execute

    }//eof class
}//eof namespace
