/*
 * String-keyed dictionaries with helpers that tolerate missing keys. TorrozaExpando holds object
 * values and adds factory methods, setters that store values as text, and Try readers that parse a
 * key's text into numbers, dates, times or booleans. TorrozaExpandoString does the same for string
 * values. TorrozaExpandoDisplay lets a subclass's properties store and read values under their own
 * names through CallerMemberName. AddRange fills a TorrozaExpando from "key=value" text, and keys
 * compare case-sensitively, as in a plain Dictionary.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using ServiceStack;
using System.Runtime.CompilerServices;

namespace Norvitro.DataPlatform.API.Types
{
    public class TorrozaExpando : Dictionary<string, object>
    {
        static public TorrozaExpando Create(string key, TorrozaExpando data)
        {
            // With an empty key the data is returned itself rather than wrapped. Otherwise the
            // result is a one-entry expando holding it.
            if (!key.HasValue()) return data;
            var ret = new TorrozaExpando();
            ret.Add(key, data);
            return ret;
        }

        static public TorrozaExpando Create(string key, object value)
        {
            var ret = new TorrozaExpando();
            // A null key makes Dictionary.Add throw ArgumentNullException.
            ret.Add(key, value);
            return ret;
        }

        static public TorrozaExpando Create(string kvpcsv, char sep = ',')
        {
            // For example, Create("a=1,b=x=y") gives a → "1" and b → "x=y", both as strings.
            return (new TorrozaExpando()).AddRange(kvpcsv, sep);
        }

        static public TorrozaExpando CreateFrom<T>(T source)
        {
            return Create(source.ToObjectDictionary());
        }

        static public TorrozaExpando Create(Dictionary<string, object> dict)
        {
            return dict.ConvertTo<TorrozaExpando>();
        }

        public TorrozaExpando SafeSet(string key, object value)
        {
            // Stores the ToStringNotnull text, not the object, so a later SafeGet<T> on this key
            // must use T = string.
            return SafeSet(key, value.ToStringNotnull());
        }

        public TorrozaExpando SafeSet(string key, string value)
        {
            // An empty key is ignored, an existing key is overwritten and a new key is added.
            // Returns this so calls can chain.
            if (!key.HasValue()) return this;
            if (this.ContainsKey(key))
                this[key] = value;
            else
            {
                Add(key, value);
            }
            return this;
        }

        public string SafeGetString(string key)
        {
            // Passes key as SafeGet's propertyName. A missing key gives null here, unlike Try,
            // which gives an empty string.
            var ret = SafeGet(key);
            return ret == null ? null : ret.ToString();
        }

        /// <summary>
        /// Looks up a key, and for a dotted key such as "a.b" reads "b" from a nested
        /// TorrozaExpando stored under "a"; only one level is followed and anything after the
        /// second segment is ignored. Returns "" when nothing is found.
        /// </summary>
        public string Try(string key)
        {
            // A literal key wins over the dotted lookup, so a key stored as "a.b" is found before
            // any nested "a".
            if (ContainsKey(key)) return this[key].ToStringNotnull();
            if (key.Contains('.'))
            {
                string[] parts = key.Split('.');
                if (ContainsKey(parts[0]))
                {
                    Object o = this[parts[0]];
                    if (o is TorrozaExpando)
                    {
                        TorrozaExpando e = o as TorrozaExpando;
                        if (e.ContainsKey(parts[1])) return e[parts[1]].ToStringNotnull();
                    }
                }

            }

            return "";
        }

        /// <summary>
        /// Keys are tried in the order given. With UpperAndLower, each key is tried as given, then
        /// upper-case, then lower-case, before moving on. For example, ("id", "name") checks "id",
        /// "ID", "id", then "name". Returns "" when none match.
        /// </summary>
        public string TryMany(bool UpperAndLower, params string[] keys)
        {
            foreach (string s in keys)
            {
                if (UpperAndLower)
                {

                    if (ContainsKey(s)) return this[s].ToString();
                    if (ContainsKey(s.ToUpperInvariant())) return this[s.ToUpperInvariant()].ToString();
                    if (ContainsKey(s.ToLowerInvariant())) return this[s.ToLowerInvariant()].ToString();

                }
                else
                {
                    if (ContainsKey(s)) return this[s].ToString();
                }
            }
            return "";
        }

        public double? TryDouble(string key)
        {
            // Every Try* reader goes through Try, so one-level dotted keys work, and a missing key
            // comes back as "" and then as null.
            string str = Try(key);
            double ret;
            // The current culture decides which separators the text may use. Empty or unparsable
            // text gives null.
            if (str.HasValue() && double.TryParse(str, out ret)) return ret;
            return null;
        }

        public decimal? TryDecimal(string key)
        {
            string str = Try(key);
            decimal ret;
            if (str.HasValue() && decimal.TryParse(str, out ret)) return ret;
            return null;
        }

        public float? TryFloat(string key)
        {
            string str = Try(key);
            float ret;
            if (str.HasValue() && float.TryParse(str, out ret)) return ret;
            return null;
        }

        public long? TryLong(string key)
        {
            string str = Try(key);
            long ret;
            if (str.HasValue() && long.TryParse(str, out ret)) return ret;
            return null;
        }

        public int? TryInt(string key)
        {
            string str = Try(key);
            int ret;
            if (str.HasValue() && int.TryParse(str, out ret)) return ret;
            return null;
        }

        public DateTime? TryDate(string key)
        {
            string str = Try(key);
            DateTime ret;
            if (str.HasValue() && DateTime.TryParse(str, out ret)) return ret;
            return null;
        }

        public TimeSpan? TryTime(string key)
        {
            string str = Try(key);
            TimeSpan ret;
            if (str.HasValue() && TimeSpan.TryParse(str, out ret)) return ret;
            return null;
        }

        public bool? TryBool(string key)
        {
            string str = Try(key);
            bool ret;
            // bool.TryParse accepts only "true" or "false" in any letter case, with surrounding
            // spaces allowed; "1" or "yes" give null.
            if (str.HasValue() && bool.TryParse(str, out ret)) return ret;
            return null;
        }

        public void SafeSet(object value, [CallerMemberName] string propertyName = "none")
        {
            // From a property setter the compiler passes the property's name, so SafeSet(value)
            // stores the value under it. The default "none" skips the write.
            if (propertyName.HasValue() && propertyName != "none") SafeSet(propertyName, value.ToStringNotnull());
        }

        public object SafeGet([CallerMemberName] string propertyName = "none", object defaultVal = null)
        {
            if (propertyName.HasValue() && ContainsKey(propertyName)) return this[propertyName];
            else
                return defaultVal;
        }

        public T SafeGet<T>([CallerMemberName] string propertyName = "none", T defaultVal = default(T))
        {
            // This is an unboxing cast, so T must match the stored type. An entry written by
            // SafeSet is a string, and reading it as int throws InvalidCastException.
            if (propertyName.HasValue() && ContainsKey(propertyName)) return (T) this[propertyName];
            else
                return defaultVal;
        }
    }

    public class TorrozaExpandoString : Dictionary<string, string>
    {
        public TorrozaExpandoString SafeSet(string key, object value)
        {
            return SafeSet(key, value.ToStringNotnull());
        }

        public TorrozaExpandoString SafeSet(string key, string value)
        {
            if (!key.HasValue()) return this;
            if (this.ContainsKey(key))
                this[key] = value;
            else
            {
                Add(key, value);
            }
            return this;
        }

        public string SafeGet(string key)
        {
            // A missing or empty key gives string.Empty.
            if (key.HasValue() && ContainsKey(key)) return this[key];
            else
                return string.Empty;
        }

        public string Try(string key)
        {
            return SafeGet(key);

        }
    }

    public static class TorrozaExpandoExt
    {
        public static TorrozaExpando AddRange(this TorrozaExpando ae, string kvpcsv, char sep = ',')
        {
            // Empty entries are skipped, and each entry splits at its first "=". An entry without
            // "=" makes Substring(0, -1) throw ArgumentOutOfRangeException, and a repeated key
            // makes Add throw ArgumentException.
            foreach (string str in kvpcsv.Split(new char[1] {sep}, StringSplitOptions.RemoveEmptyEntries))
            {
                var idx = str.IndexOf('=');
                ae.Add(str.Substring(0, idx), str.Substring(idx + 1));
            }
            return ae;
        }
    }

    public class TorrozaExpandoDisplay : TorrozaExpandoString
    {
        protected void OnPropertyChanged(string value, [CallerMemberName] string propertyName = "none")
        {
            if (propertyName.HasValue() && propertyName != "none") base.SafeSet(propertyName, value);
        }

        protected void OnPropertyChanged(object value, [CallerMemberName] string propertyName = "none")
        {
            if (propertyName.HasValue() && propertyName != "none") base.SafeSet(propertyName, value.ToStringNotnull());
        }



        protected void SafeSet(object value, [CallerMemberName] string propertyName = "none")
        {
            // The calls in this class go through base because here a two-argument SafeSet call
            // would bind to this SafeSet(object, string) overload, with key and value swapped.
            if(propertyName.HasValue() && propertyName != "none")base.SafeSet(propertyName, value.ToStringNotnull());
        }

        public string SafeGet([CallerMemberName] string propertyName = "none")
        {
            // A property getter calls SafeGet() to read its own entry; a missing entry gives
            // string.Empty.
            if (propertyName.HasValue() && ContainsKey(propertyName)) return this[propertyName];
            else
                return string.Empty;
        }
    }
}
