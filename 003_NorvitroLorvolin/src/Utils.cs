using System;
using System.ComponentModel;
using System.Globalization;

namespace Norvitro.Lorvolin
{
    /// <summary>
    /// Field helpers of the protocol parsers: hex numbers and times, fixed-width numbers, splits.
    /// </summary>
    public static class Utils
    {
        public static bool HasValue(string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>The member's [Description] text, or its name when it has none.</summary>
        public static string GetEnumDescription(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attributes = field == null ? new DescriptionAttribute[0] : (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }

        /// <summary>A hex field as a number, e.g. "1F" gives 31; an empty field gives 0.</summary>
        public static int FromHexToNumber(string hex)
        {
            return HasValue(hex) && HasValue(hex.Trim()) ? Convert.ToInt32(hex.Trim(), 16) : 0;
        }

        /// <summary>A hex field as decimal text, e.g. "1F" gives "31"; an empty field gives "".</summary>
        public static string FromHexToNumberString(string hex)
        {
            return HasValue(hex) ? FromHexToNumber(hex).ToString() : "";
        }

        /// <summary>
        /// A hex time in ten-thousandths of a second as time text with four decimals, e.g. "C9E34"
        /// (826932) gives "1:22.6932"; trimmed, hours are shown only when there are any, and then
        /// all of them, e.g. "25:00:00.0000".
        /// </summary>
        public static string FromHexToTimeSpanString(string hex, bool trimmed)
        {
            if (!HasValue(hex))
                return "";
            TimeSpan time = TimeSpan.FromTicks(FromHexToNumber(hex) * 1000L);
            if (trimmed && time.TotalHours < 1)
                return time.ToString(@"m\:ss\.ffff", CultureInfo.InvariantCulture);
            return (int)time.TotalHours + time.ToString(@"\:mm\:ss\.ffff", CultureInfo.InvariantCulture);
        }

        /// <summary>A hex number of seconds as a duration in total hours, e.g. "E10" (3600) gives "1:00:00".</summary>
        public static string FromHexSecToTimeSpanString(string hex)
        {
            if (!HasValue(hex))
                return "";
            TimeSpan time = TimeSpan.FromSeconds(FromHexToNumber(hex));
            return (int)time.TotalHours + time.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>A hex time of day in seconds after midnight, e.g. "B43E" (46142) gives "12:49:02".</summary>
        public static string FromHexToDateTimeString(string hex)
        {
            return HasValue(hex) ? DateTime.Today.AddSeconds(FromHexToNumber(hex)).ToString("HH:mm:ss", CultureInfo.InvariantCulture) : "";
        }

        /// <summary>The number in the text, blanks around it ignored; 0 when there is none.</summary>
        public static int ToInt(string value)
        {
            int result;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static int ToInt(string value, int start, int length)
        {
            return ToInt(value.Substring(start, length));
        }

        public static double ToDouble(string value, int start, int length)
        {
            double result;
            return double.TryParse(value.Substring(start, length), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>The non-empty pieces of value between the separators.</summary>
        public static string[] Split(string value, string separator)
        {
            return value.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The text without its double quotes, e.g. "\"12\"" gives "12".</summary>
        public static string Destringify(string value)
        {
            return value == null ? null : value.Replace("\"", "");
        }
    }
}
