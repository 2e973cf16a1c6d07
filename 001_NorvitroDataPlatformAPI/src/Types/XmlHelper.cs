using System;
using System.Text.RegularExpressions;

namespace Norvitro.DataPlatform.API.Types
{
    public class XmlHelper
    {
        public static string CleanInvalidXmlChars(string xmlText)
        {
            // Keeps tab, LF, CR, the character ranges XML allows and surrogate pairs (characters
            // above U+FFFF); everything else, a lone surrogate too, is removed.
            var re = @"[^\x09\x0A\x0D\x20-\uFFFD]|[\uD800-\uDBFF](?![\uDC00-\uDFFF])|(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]";
            return Regex.Replace(xmlText, re, "");
        }
    }
}
