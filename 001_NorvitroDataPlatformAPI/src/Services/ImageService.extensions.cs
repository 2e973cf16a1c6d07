/*
 * Adds a path-joining helper that trims leading backslashes from each segment, because
 * Path.Combine otherwise discards everything before a segment that starts with one.
 */
namespace Norvitro.DataPlatform.API.Services
{
    public static class ImageServiceExt
    {
        
        public static string CombineLocalPath(this string path, params string[] thesePaths)
        {
            string ret = path;
            foreach (var p in thesePaths)
            {
                ret = System.IO.Path.Combine(ret, p.TrimStart('\\'));
            }
            return ret;
        }

    }//eof class
}//eof namespace
