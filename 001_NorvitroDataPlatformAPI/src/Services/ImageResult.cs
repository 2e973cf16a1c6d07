/*
 * Wraps a System.Drawing image as a response that ServiceStack writes straight to the output
 * stream, with the Content-Type header built from the image format and kept in Options.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ServiceStack;
using ServiceStack.Caching;
using ServiceStack.Web;
using Norvitro.DataPlatform.API.Types;

namespace Norvitro.DataPlatform.API.Services
{
    /// <summary>
    /// An image response that writes itself to the response stream with a matching content type.
    /// It cleanly separates the service implementation from the api handling and serialization
    /// </summary>
    public class ImageResult : IDisposable, IStreamWriter, IHasOptions
    {
        private readonly Image image;
        private readonly ImageFormat imgFormat;

        public ImageResult(Image image, ImageFormat imgFormat = null)
        {
            this.image = image;
            // Without a format PNG is used; the header is "image/" plus the lowercased format
            // name, so ImageFormat.Jpeg gives "image/jpeg".
            this.imgFormat = imgFormat ?? ImageFormat.Png;

            this.Options = new Dictionary<string, string> { { HttpHeaders.ContentType, "image/" + this.imgFormat.ToString().ToLower() } };
        }

        /// <summary>
        /// Write image to response stream.
        /// </summary>
        /// <param name="responseStream"></param>
        public void WriteTo(Stream responseStream)
        {
            // Encodes the image straight into the response stream on each call, in the format
            // chosen at construction.
            this.image.Save(responseStream, this.imgFormat);
        }

        /// <summary>
        /// Dispose leaves the wrapped image undisposed.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Opetions include: Status, Content-Type, Error and Header
        /// </summary>
        public IDictionary<string, string> Options { get; set; }
    }//eof class
}//eof namespace
