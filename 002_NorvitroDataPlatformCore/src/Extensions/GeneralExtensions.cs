/*
 * Small extension helpers for null-safe string conversion, emptiness checks and attribute lookup.
 * Others copy objects into a DataTable by reflection, convert between time zones, parse text
 * leniently to nullables, and round numbers to display strings. The DataTable builders share
 * GetCoreType, which relies on IsNullable, and the time zone converters use HasValue for their UTC
 * fallback.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Norvitro.DataPlatform.Core.Extensions
{
    public static class GeneralExtensions
    {
        /// <summary>
        /// A null value becomes an empty string rather than throwing; otherwise the value's own
        /// ToString is used.
        /// </summary>
        public static string ValueToString(this KeyValuePair<string, object> kvp)
        {
            if (kvp.Value != null)
            {
                return kvp.Value.ToString();
            }
           
            return string.Empty;
        }

        public static string ToStringNotnull(this object o)
        {
            return o == null ? string.Empty : o.ToString();
        }

        /// <summary>
        /// To check to see if a string has a value
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool HasValue(this string s)
        {
            return (!String.IsNullOrEmpty(s));
        }

        /// <summary>
        /// To check to see if a string has a value
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool HasValue2(this string s)
        {
            return !String.IsNullOrEmpty(s);
        }

        public static bool HasItems(this List<string> s)
        {
            return (s != null && s.Count > 0);
        }
        public static bool HasItems(this List<int> s)
        {
            return (s != null && s.Count > 0);
        }
        public static bool HasItems(this List<long> s)
        {
            return (s != null && s.Count > 0);
        }

        /// <summary>
        /// Looks up the first TAttribute on the type, inherited ones included. When none is present
        /// the selector is not called and default(TValue) comes back, e.g. null for a string or 0
        /// for an int.
        /// </summary>
        public static TValue GetAttributeValue<TAttribute, TValue>(this Type type, Func<TAttribute, TValue> valueSelector) where TAttribute : Attribute
        {
            var att = type.GetCustomAttributes(typeof(TAttribute), true).FirstOrDefault() as TAttribute;
            if (att != null)
            {
                return valueSelector.Invoke(att);
            }
            return default(TValue);
        }

        /// <summary>
        /// Builds one column per public instance property, in reflection order, and one row per
        /// non-null item; null items are skipped rather than added as empty rows.
        /// </summary>
        public static DataTable ToDataTable<T>(this List<T> items)
        {
            var tb = new DataTable(typeof(T).Name);

            PropertyInfo[] props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var prop in props)
            {
                // DataTable columns cannot be typed as Nullable<T>, so an int? property becomes an
                // int column whose null values are stored as DBNull.
                var coreType = GetCoreType(prop.PropertyType);
                tb.Columns.Add(prop.Name, coreType);
            }
            foreach (var item in items)
            {
                if (item != null)
                {
                    var values = new object[props.Length];
                    for (var i = 0; i < props.Length; i++)
                    {
                        values[i] = props[i].GetValue(item, null);
                    }

                    tb.Rows.Add(values);
                }
            }
            return tb;
        }

        /// <summary>
        /// Drains the queue: each item is removed as it is copied, so the queue is empty afterwards
        /// unless another thread enqueued meanwhile.
        /// </summary>
        public static DataTable ToDataTable<T>(this ConcurrentQueue<T> items)
        {
            var tb = new DataTable(typeof(T).Name);

            PropertyInfo[] props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            foreach (var prop in props)
            {
                var coreType = GetCoreType(prop.PropertyType);
                tb.Columns.Add(prop.Name, coreType);
            }

            T item;
            while (items.TryDequeue(out item))
            {
                var values = new object[props.Length];
                for (var i = 0; i < props.Length; i++)
                {
                    values[i] = props[i].GetValue(item, null);
                }

                tb.Rows.Add(values);
            }
            return tb;
        }

        /// <summary>
        /// True for every reference type and for Nullable&lt;T&gt;; false for plain value types
        /// such as int.
        /// </summary>
        public static bool IsNullable(Type t)
        {
            return !t.IsValueType || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>));
        }

        /// <summary>
        /// Unwraps Nullable&lt;T&gt; to T and passes everything else through, e.g. int? gives int,
        /// string gives string and int gives int. A null type comes back as null.
        /// </summary>
        public static Type GetCoreType(Type t)
        {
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

        /// <summary>
        /// 
        /// </summary>
        /// <param name="utcDateTime"></param>
        /// <param name="toTimeZoneId">If timezoneid is invalid or null, the UTC will be used by default</param>
        /// <returns></returns>
        public static DateTimeOffset ConvertUtcTimeToTimeZone(this DateTime utcDateTime, string toTimeZoneId)
        {
            // A null or empty id falls back to UTC, and the catch below does the same for ids the
            // system does not know.
            var timeZoneId = toTimeZoneId != null && toTimeZoneId.HasValue()
                ? toTimeZoneId
                : "UTC";
            TimeZoneInfo timeZoneInfo = null;
            try
            {
                timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (Exception)
            {
                timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("UTC");
            }
           
            // The offset comes from the zone's rules for that date, so daylight saving applies.
            // For example, 12:00 UTC in a zone at +02:00 becomes 14:00 with offset +02:00. The
            // Kind is cleared because DateTimeOffset rejects a UTC-kind time paired with a
            // non-zero offset.
            var offset = timeZoneInfo.GetUtcOffset(utcDateTime);
            var convertedTime = DateTime.SpecifyKind(utcDateTime.Add(offset), DateTimeKind.Unspecified);
            return new DateTimeOffset(convertedTime, offset);
        }

        /// <summary>
        /// Reverses ConvertUtcTimeToTimeZone: dateTime is read as clock time in the given zone and
        /// returned as the same instant with offset zero. A missing or unknown id falls back to UTC
        /// through the catch, which leaves the time unchanged.
        /// </summary>
        public static DateTimeOffset ConvertLocalTimeToUtc(this DateTime dateTime, string fromTimeZoneId)
        {
            var timeZoneId = fromTimeZoneId != null && fromTimeZoneId.HasValue()
                ? fromTimeZoneId
                : "UTC";
            TimeZoneInfo timeZoneInfo = null;
            try
            {
                timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(fromTimeZoneId);
            }
            catch (Exception)
            {
                timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("UTC");
            }
           
            var offset = timeZoneInfo.GetUtcOffset(dateTime);
            // The UTC clock time with offset zero, e.g. 14:00 at +02:00 becomes 12:00 +00:00.
            var convertedTime = DateTime.SpecifyKind(dateTime.Add(-offset), DateTimeKind.Unspecified);
            return new DateTimeOffset(convertedTime, TimeSpan.Zero);
        }

        /// <summary>
        /// To convert string to int
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int? ToInt32OrNull(this string value)
        {
            int num;
            // TryParse uses the current culture and rejects null, blank, decimal text and values
            // outside int range; all of these give null.
            var isInt = Int32.TryParse(value, out num);
            if (isInt) return num;
            return null;
        }

        /// <summary>
        /// To convert string to decimal
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static decimal? ToDecimalOrNull(this string value)
        {
            decimal num;
            // Parsed with the current culture, so the decimal and group separators follow the
            // thread's settings; text that fails to parse gives null.
            var isDecimal = decimal.TryParse(value, out num);
            if (isDecimal) return num;
            return null;
        }

        /// <summary>
        /// To convert string to bool
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool? ToBoolOrNull(this string value)
        {
            bool res;
            // Accepts only "true" or "false" in any letter case, with surrounding whitespace
            // allowed; "1", "yes" or null give null.
            var isBoolean = Boolean.TryParse(value, out res);
            if (isBoolean) return res;
            return null;
        }

        public static string ToOneorZero(this Boolean b)
        {
            return b ? "1" : "0";
        }

        public static string RoundSafely(this double? number, int? precision, int defaultPrecision = 2, int? allowMoreIfZero = 3, bool addPositiveSign = false)
        {
            if (!number.HasValue) return string.Empty;
            return RoundSafely(number.Value, precision, defaultPrecision, allowMoreIfZero, addPositiveSign);
        }
        /// <summary>
        /// If actual result is 0.00 then increment by one until reach allowMoreIfZero-value which normally would be at least 3
        /// </summary>
        /// <param name="number"></param>
        /// <param name="precision"></param>
        /// <param name="defaultPrecision"></param>
        /// <param name="allowMoreIfZero"></param>
        /// <param name="addPositiveSign">Should always add + for positive numbers</param>
        /// <returns></returns>
        public static string RoundSafely(this double number, int? precision, int defaultPrecision =2 ,int? allowMoreIfZero=3, bool addPositiveSign =false)
        {
            // A negative precision is taken by magnitude, so -3 means 3; a missing precision means
            // defaultPrecision.
            int currentPrecision = precision == null ? defaultPrecision : Math.Abs(precision.Value);

            var roundedResult = Math.Round(number, currentPrecision);
            // Worked cases with the defaults: 0.004 rounds to 0 at 2 digits, then the loop finds
            // 0.004 at 3 and returns it via plain ToString. 0.0004 stays 0 through digit 3 and
            // yields the literal "0.00". A zero result never gets the plus sign or group
            // separators.
            if (roundedResult == 0)
            {
                if (allowMoreIfZero != null)
                {
                    #region First fallback try
                    // i starts at currentPrecision, which already rounded to zero, so only the
                    // values above it up to allowMoreIfZero can succeed. Digits past 10 are
                    // never tried.
                    for (int i = currentPrecision; i <= allowMoreIfZero; i++)
                    {
                        if (i > 10)
                            break;
                        roundedResult = Math.Round(number, i);
                        if (roundedResult != 0)
                            return roundedResult.ToString();
                    }
                    #endregion
                }
                
                return "0.00";
            }
            else
            {
                // A fresh en-US instance without user overrides, so its NumberFormat is writable
                // and the digit count can be set here. The "N" output is the same on every
                // machine: 1234.5678 at 2 digits gives "1,234.57", or "+1,234.57" with
                // addPositiveSign.
                var culture = new CultureInfo("en-US", false);
                NumberFormatInfo format = culture.NumberFormat;
                format.NumberDecimalDigits = currentPrecision;
                var resultInString = roundedResult.ToString("N", format);
                if (roundedResult > 0 && addPositiveSign)
                    resultInString = "+" + resultInString;
                return resultInString;
            }
        }

        /// <summary>
        /// If actual result is 0.00 then increment by one until reach allowMoreIfZero-value which normally would be at least 3
        /// </summary>
        /// <param name="number"></param>
        /// <param name="precision"></param>
        /// <param name="defaultPrecision"></param>
        /// <param name="allowMoreIfZero"></param>
        /// <returns></returns>
        public static string RoundSafelyNoFormat(this double number, int? precision, int defaultPrecision = 2, int? allowMoreIfZero = 3)
        {
            // Uses the same rounding and zero fallback as RoundSafely, but every result goes
            // through plain ToString in the current culture, so 1234.5678 gives 1234.57 with no
            // grouping and no sign option.
            int currentPrecision = precision == null ? defaultPrecision : Math.Abs(precision.Value);

            var roundedResult = Math.Round(number, currentPrecision);
            if (roundedResult == 0.00)
            {
                if (allowMoreIfZero != null)
                {
                    #region First fallback try
                    for (int i = currentPrecision; i <= allowMoreIfZero; i++)
                    {
                        if (i > 10)
                            break;
                        roundedResult = Math.Round(number, i);
                        if (roundedResult != 0)
                            return roundedResult.ToString();
                    }

                    #endregion
                }
                return "0.00";
            }
            else return roundedResult.ToString();
        }

        public static string RoundSafelyNoFormat(this double? number, int? precision, int defaultPrecision = 2, int? allowMoreIfZero = 3)
        {
            if (!number.HasValue) return string.Empty;
            return RoundSafelyNoFormat(number.Value, precision, defaultPrecision, allowMoreIfZero);
        }

        public static string[] RemoveDuplicate(this string[] stringArray)
        {
            // Uses the default case-sensitive string comparison, so "a" and "A" both stay. The
            // output order follows the set's enumeration, which is not guaranteed to match the
            // input order.
            HashSet<string> hashSet = new HashSet<string>(stringArray);
            string[] output = new string[hashSet.Count];
            hashSet.CopyTo(output);
            return output;
        }

        public static object ToDynamic(this object value)
        {
            // value must not be null, since GetType is called on it. Property values are read once
            // at call time, so reassigning a property on value later does not change the result.
            // The result is typed object, so callers reach its members through dynamic.
            IDictionary<string, object> expando = new ExpandoObject();

            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(value.GetType()))
                expando.Add(property.Name, property.GetValue(value));

            return expando as ExpandoObject;
        }
    }
}
