/*
 * Static extension helpers for null-tolerant string and list checks, ServiceStack JSON
 * serialization, trimming dates to the minute, time zone conversion, lenient parsing of strings to
 * nullable values, and turning doubles into display strings. The methods keep no shared state. The
 * nullable overloads of RoundSafely and RoundSafelyNoFormat return an empty string for null and
 * otherwise delegate to their double overloads. Both time zone converters fall back to the "UTC"
 * zone when a lookup throws, instead of passing the exception on.
 */
namespace Norvitro.DataPlatform.API
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Dynamic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography;

    using ServiceStack.Text;

    /// <summary>
    /// The extension helpers.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Returns the value as  a string from a KeyValuePair
        /// </summary>
        /// <param name="kvp">
        /// The KeyValuePair.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public static string ValueToString(this KeyValuePair<string, object> kvp)
        {
            // A null value gives an empty string rather than a NullReferenceException from
            // ToString.
            if (kvp.Value != null)
            {
                return kvp.Value.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts the object to string or returns empty string if null
        /// </summary>
        /// <param name="o">
        /// The o.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public static string ToStringNotnull(this object o)
        {
            return o == null ? string.Empty : o.ToString();
        }

        /// <summary>
        /// The is not null or empty.
        /// </summary>
        /// <param name="s">
        /// The s.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool IsNotNullOrEmpty(this string s)
        {
            return !string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Opposite of string.IsNullOrEmpty, returns TRUE if string has value, for linq query statements use. 
        /// </summary>
        /// <param name="s">
        /// The string
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool HasValue(this string s)
        {
            return !string.IsNullOrEmpty(s);
        }

        public static string ToJson<T>(this T obj)
        {
            // When ServiceStack's JsConfig.PreferInterfaces is set, the object is serialized as
            // the type that AssemblyUtils.MainInterface<T>() returns; otherwise it is serialized
            // in the default way.
            return JsConfig.PreferInterfaces ? JsonSerializer.SerializeToString(obj, AssemblyUtils.MainInterface<T>()) : JsonSerializer.SerializeToString(obj);
        }

        public static DateTimeOffset RoundMinute(this DateTimeOffset date)
        {
            // Subtracting the current seconds and milliseconds truncates rather than rounds, so
            // 10:15:59.750 becomes 10:15:00.000 and the offset is kept; ticks below one
            // millisecond are not removed.
            return date.AddSeconds(-date.Second).AddMilliseconds(-date.Millisecond);
        }

        public static DateTime RoundMinute(this DateTime date)
        {
            return date.AddSeconds(-date.Second).AddMilliseconds(-date.Millisecond);
        }

        /// <summary>
        /// Opposite of string.IsNullOrEmpty, returns TRUE if string has value, for linq query statements use. 
        /// </summary>
        /// <param name="s">
        /// The string
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool HasValue2(this string s)
        {
            return !string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Null and empty lists both give false, so callers need no separate null check.
        /// </summary>
        public static bool HasItems(this List<string> s)
        {
            return s != null && s.Count > 0;
        }

        public static bool HasItems(this List<int> s)
        {
            return s != null && s.Count > 0;
        }

        public static bool HasItems(this List<long> s)
        {
            return s != null && s.Count > 0;
        }

        public static TValue GetAttributeValue<TAttribute, TValue>(this Type type, Func<TAttribute, TValue> valueSelector)
            where TAttribute : Attribute
        {
            // Base classes are searched because inherit is true, and only the first matching
            // attribute is used; with no match the result is default(TValue), such as null or 0.
            if (type.GetCustomAttributes(typeof(TAttribute), true).FirstOrDefault() is TAttribute attr)
            {
                return valueSelector(attr);
            }

            return default(TValue);
        }

        public static bool IsNullable(Type t)
        {
            // Every reference type counts as nullable, and so does a Nullable<T> value type; a
            // plain value type such as int does not.
            return !t.IsValueType || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>));
        }

        public static Type GetCoreType(Type t)
        {
            // For int? this returns int, while string or int come back unchanged; a null type is
            // returned as null.
            if (t != null && IsNullable(t))
            {
                if (!t.IsValueType)
                {
                    return t;
                }
                else
                {
                    return Nullable.GetUnderlyingType(t);
                }
            }
            else
            {

                return t;
            }
        }

        public static DateTimeOffset ConvertUtcTimeToTimeZone(this DateTime utcDateTime, string toTimeZoneId)
        {
            // A null or empty id becomes "UTC"; an id the system cannot find also ends up as UTC
            // through the catch below.
            var toZone = toTimeZoneId != null && toTimeZoneId.HasValue() ? toTimeZoneId : "UTC";
            TimeZoneInfo toTimeZone = null;
            try
            {
                toTimeZone = TimeZoneInfo.FindSystemTimeZoneById(toZone);
            }
            catch (Exception)
            {
                toTimeZone = TimeZoneInfo.FindSystemTimeZoneById("UTC");
            }

            var offset = toTimeZone.GetUtcOffset(utcDateTime);
            // The offset is added to the wall-clock time, so 12:00 with a +02:00 offset becomes
            // 14:00. The kind is set to Unspecified because DateTimeOffset rejects a Utc-kind
            // DateTime paired with a non-zero offset.
            var newDateTime = DateTime.SpecifyKind(utcDateTime.Add(offset), DateTimeKind.Unspecified);
            return new DateTimeOffset(newDateTime, offset);
        }

        /// <summary>
        /// Converts local time to UTC using time zone provided
        /// Example use is converting city local time to UTC
        /// </summary>
        /// <param name="dateTime">
        /// The date time
        /// </param>
        /// <param name="fromTimeZoneId">
        /// The from time zone id.
        /// </param>
        /// <returns>
        /// The <see cref="DateTimeOffset"/>.
        /// </returns>
        public static DateTimeOffset ConvertLocalTimeToUtc(this DateTime dateTime, string fromTimeZoneId)
        {
            TimeZoneInfo fromTimeZone = null;
            try
            {
                // A null id is not mapped beforehand; the lookup throws for it, and the catch then
                // uses UTC.
                fromTimeZone = TimeZoneInfo.FindSystemTimeZoneById(fromTimeZoneId);
            }
            catch (Exception)
            {
                fromTimeZone = TimeZoneInfo.FindSystemTimeZoneById("UTC");
            }

            var offset = fromTimeZone.GetUtcOffset(dateTime);
            // The offset is subtracted, so 14:00 in a +02:00 zone gives 12:00 with a zero offset.
            var newDateTime = DateTime.SpecifyKind(dateTime.Add(-offset), DateTimeKind.Unspecified);
            return new DateTimeOffset(newDateTime, TimeSpan.Zero);
        }

        public static Nullable<int> ToInt32OrNull(this String value)
        {
            int i;
            // Null, non-numeric or out-of-range input gives null instead of an exception; parsing
            // follows the current culture.
            bool success = Int32.TryParse(value, out i);
            if (success)
                return i;
            else return null;
        }
        public static Nullable<decimal> ToDecimalOrNull(this String value)
        {
            decimal i;
            bool success = decimal.TryParse(value, out i);
            if (success)
                return i;
            else return null;
        }
        public static Nullable<bool> ToBoolOrNull(this String value)
        {
            bool i;
            // bool.TryParse accepts only "true" or "false" in any letter case, so "1" or "0" gives
            // null.
            bool success = bool.TryParse(value, out i);
            if (success)
                return i;
            else return null;
        }

        public static String ToOneorZero(this bool b)
        {
            return b ? "1" : "0";
        }

        public static string RoundSafely(
            this double? number,
            int? precision,
            int defaultPrecision = 2,
            int? allowMoreIfZero = 3,
            bool addPositiveSign = false)
        {
            if (!number.HasValue)
            {
                return string.Empty;
            }

            return RoundSafely(number.Value, precision, defaultPrecision, allowMoreIfZero, addPositiveSign);
        }

        public static string RoundSafely(
            this double number,
            int? precision,
            int defaultPrecision = 2,
            int? allowMoreIfZero = 3,
            bool addPositiveSign = false)
        {
            // A null precision uses defaultPrecision, and a negative precision is made positive.
            var p = !precision.HasValue ? defaultPrecision : Math.Abs(precision.Value);
            var rounded = Math.Round(number, p);

            // When the value rounds to zero, more digits are tried from p up to allowMoreIfZero
            // minus one, with a cap of 10. For 0.0004 with p 2 and allowMoreIfZero 3, only 2
            // digits are tried and the result is "0.00". With allowMoreIfZero 5, 4 digits give
            // 0.0004, which is returned through plain ToString, without N formatting or a sign.
            if (rounded == 0)
            {
                if (allowMoreIfZero.HasValue)
                {
                    for (var i = p; i < allowMoreIfZero.Value && i <= 10; i++)
                    {
                        rounded = Math.Round(number, i);
                        if (rounded != 0)
                        {
                            return rounded.ToString();
                        }
                    }
                }

                // This literal is returned whatever the precision.
                return "0.00";
            }

            // A new en-US culture is built with user overrides off because its NumberFormat can be
            // modified. The N format adds group separators and exactly p decimals, so 1234.5 with
            // p 2 becomes "1,234.50".
            var format = new CultureInfo("en-US", false).NumberFormat;
            format.NumberDecimalDigits = p;
            var result = rounded.ToString("N", format);
            // Zero has already returned above, so only strictly positive values get the plus sign.
            if (rounded > 0 & addPositiveSign)
            {
                result = "+" + result;
            }

            return result;
        }

        public static string RoundSafelyNoFormat(
            this double number,
            int? precision,
            int defaultPrecision = 2,
            int? allowMoreIfZero = 3)
        {
            // Precision and the zero retry work as in RoundSafely, but the result uses plain
            // ToString in the current culture, with no grouping and no padding, so 1234.50 becomes
            // "1234.5".
            var p = !precision.HasValue ? defaultPrecision : Math.Abs(precision.Value);
            var rounded = Math.Round(number, p);

            if (rounded == 0)
            {
                if (allowMoreIfZero.HasValue)
                {
                    for (var i = p; i < allowMoreIfZero.Value && i <= 10; i++)
                    {
                        rounded = Math.Round(number, i);
                        if (rounded != 0)
                        {
                            return rounded.ToString();
                        }
                    }
                }

                return "0.00";
            }

            return rounded.ToString();
        }

        public static string RoundSafelyNoFormat(
            this double? number,
            int? precision,
            int defaultPrecision = 2,
            int? allowMoreIfZero = 3)
        {
            // Null becomes an empty string before the double overload is called.
            if (!number.HasValue)
            {
                return string.Empty;
            }

            return RoundSafelyNoFormat(number.Value, precision, defaultPrecision, allowMoreIfZero);
        }

        public static string[] RemoveDuplicate(this string[] stringArray)
        {
            // The HashSet uses the default case-sensitive comparer, so "A" and "a" both stay, and
            // the output order is the set's own order rather than the input order.
            var filteredArray = new HashSet<string>(stringArray);
            var dupFilteredArray = new string[filteredArray.Count];
            filteredArray.CopyTo(dupFilteredArray);
            return dupFilteredArray;
        }

        public static object ToDynamic(this object value)
        {
            IDictionary<string, object> eo = new ExpandoObject();
            // Each property that TypeDescriptor reports is read from the instance and copied into
            // the ExpandoObject; a null value throws at GetType.
            foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(value.GetType()))
                eo.Add(descriptor.Name, descriptor.GetValue(value));

            return eo as ExpandoObject;
        }
    }
}
