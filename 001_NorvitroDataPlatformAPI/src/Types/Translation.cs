/*
 * Maps the Translations table: one row per unique RecallCode, with text in English, French, Arabic
 * and Spanish. GetValue picks a column by language code, and Clone makes a shallow copy.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Norvitro.DataPlatform.API.Types
{
	[Alias("Translations")]
    public class Translation
    {
        /// <summary>
        /// The database generates Id on insert.
        /// </summary>
        [AutoIncrement]
		[PrimaryKey]
		public int Id { get; set; }

        [Index(Unique = true)]
		public string RecallCode { get; set; }
		
		public string Module { get; set; }
		public string Category { get; set; }

		public string Value_EN { get; set; }
		public string Value_FR { get; set; }
		public string Value_AR { get; set; }
		public string Value_ES { get; set; }

        public string GetValue(string languageCode)
        {
            string ret = string.Empty;
            // The match ignores case, and languageCode must not be null or ToUpper throws. For
            // example, "fr" gives Value_FR, while "de" falls back to Value_EN.
            switch (languageCode.ToUpper())
            {
                case "FR": ret = Value_FR; break;
                case "EN": ret = Value_EN; break;
                case "ES": ret = Value_ES; break;
                case "AR": ret = Value_AR; break;
                default: ret = Value_EN; break; 
            }
            return ret;
        }

        public Translation Clone()
        {
            // Every member is a string or an int, so the copy shares no mutable state with the
            // original.
            return (Translation)MemberwiseClone();
        }
	}
}
