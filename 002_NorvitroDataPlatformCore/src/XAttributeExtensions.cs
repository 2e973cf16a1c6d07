using System;
using System.Globalization;
using System.Xml.Linq;

namespace Norvitro.DataPlatform.Core
{
    public static class XAttributeExtensions
    {
        /// <summary>
        /// To convert string to int
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public static int? ToInt32(this XAttribute element)
        {
            if (element == null) return null;
            if (String.IsNullOrWhiteSpace(element.Value)) return null;
            // Unlike ToInt32OrDbNull, non-numeric or out-of-range text throws here instead of
            // giving null; parsing follows the current culture.
            return Convert.ToInt32(element.Value);
        }

        public static object ToFloatOrNull(this XAttribute element)
        {
            if (element == null) return DBNull.Value;
            if (String.IsNullOrWhiteSpace(element.Value)) return DBNull.Value;

            try
            {
                float result;

                // Parses with the current culture, so the accepted decimal separator depends on
                // the thread's settings; a success returns a boxed float.
                if (!float.TryParse(element.Value, out result)) return DBNull.Value;
                else return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static object ToDecimalOrNull(this XAttribute element)
        {
            if (element == null) return DBNull.Value;
            if (String.IsNullOrWhiteSpace(element.Value)) return DBNull.Value;

            try
            {
                decimal result;

                if (!decimal.TryParse(element.Value, out result)) return DBNull.Value;
                else return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static object ToInt32OrDbNull(this XAttribute element)
        {
            if (element == null) return DBNull.Value;
            if (String.IsNullOrWhiteSpace(element.Value)) return DBNull.Value;

            try
            {
                int result;

                if (!int.TryParse(element.Value, out result)) return DBNull.Value;
                else return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static object ToDoubleOrDbNull(this XAttribute element)
        {
            if (element == null) return DBNull.Value;
            if (String.IsNullOrWhiteSpace(element.Value)) return DBNull.Value;

            try
            {
                // Uses the invariant culture, so "1.5" reads as 1.5 on any machine. Unlike the
                // TryParse helpers, text that does not parse throws rather than giving DBNull.
                return double.Parse(element.Value, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static String ToStringOrNull(this XAttribute element)
        {
            if (element == null) return null;
            // Blank text is returned as it is, so an empty attribute gives "" rather than null.
            return element.Value;
        }

        public static Object ToStringOrDbNull(this XAttribute element)
        {
            if (element == null) return DBNull.Value;
            return element.Value;
        }

        public static bool? ToBoolean(this XAttribute element)
        {
            if (element == null) return null;
            if (String.IsNullOrWhiteSpace(element.Value)) return null;
            // Matching ignores case but text is not trimmed: "yes" and "TRUE" match, while " yes"
            // or "Y" give null.
            switch (element.Value.ToUpperInvariant())
            {
                case "YES":
                case "TRUE":
                case "1":
                    return true;
                case "NO":
                case "FALSE":
                case "0":
                    return false;
                default:
                    return null;
            }
        }
    }
}
