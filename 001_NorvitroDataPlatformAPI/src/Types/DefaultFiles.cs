/*
 * Relative file paths kept as static, non-readonly fields, so any code can reassign them at run
 * time.
 */
namespace Norvitro.DataPlatform.API.Types
{
    public class DefaultFiles
    {
        public static string DEFAULT_IMAGE = "files/image.png";
        public static string DEFAULT_VIDEO = "files/video.png";
        public static string DEFAULT_PNG = "files/png.png";
        public static string DEFAULT_TWITTER_USER = "files/twitter/default_user.png";
    }
}
