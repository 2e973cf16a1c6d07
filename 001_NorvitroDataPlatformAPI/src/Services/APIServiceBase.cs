/*
 * Declares two enums: media kinds, and resize modes where stretch is set to 10 while the other two
 * take 0 and 1.
 */
using ServiceStack.Configuration;
using ServiceStack.Text;
using System.ServiceModel.Syndication;
using System.Drawing;
using System.Drawing.Imaging;

namespace Norvitro.DataPlatform.API.Services
{
    public enum MediaType { Image, Video }
    public enum ResizeMode { scale, scalecenter, stretch = 10 }
}
