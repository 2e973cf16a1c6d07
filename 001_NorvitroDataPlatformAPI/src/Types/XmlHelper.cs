using System;
using System.Text.RegularExpressions;

namespace Norvitro.DataPlatform.API.Types
{
    public class XmlHelper
    {
        public static string CleanInvalidXmlChars(string xmlText)
        {
            // Keeps tab, LF, CR and the character ranges XML allows; everything else is removed.
            var re = @"[^\x09\x0A\x0D\x20-\uD7FF\uE000-\uFFFD\u10000-\u10FFFF]";
            return Regex.Replace(xmlText, re, "");
        }
    }
}
