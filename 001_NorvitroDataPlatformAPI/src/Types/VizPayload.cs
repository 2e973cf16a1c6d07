/*
 * Holds a name/value bag that XmlSerializer writes under a "payload" root, one "field" element per
 * entry, with each value turned into a string. Callers fill the bag through Add or through the
 * static Build and SetPayload helpers, which use reflection to copy public properties. GetField
 * reads a value back, checking the payload's own properties before the bag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;

namespace Norvitro.DataPlatform.API.Types
{
    [XmlRoot("payload", Namespace = "http://www.vizrt.com/types")]
    public class VizPayload
    {
        /// <summary>
        /// The parameterless constructor makes the bag case-insensitive. The other constructor
        /// keeps the caller's dictionary itself, with that dictionary's comparer, so later Adds
        /// also change the caller's dictionary.
        /// </summary>
        private IDictionary<string, object> data;

        public VizPayload()
        {
            data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public VizPayload(
            IDictionary<string, object> payload)
        {
            this.data = payload;
        }

        /// <summary>
        /// Rebuilt on every read: ToArray takes a snapshot of the bag, null values become "" and
        /// other values use ToString.
        /// </summary>
        [XmlElement("field")]
        public List<SerialPair<string, string>> fields
        {
            get
            {
                if (this.data == null)
                {
                    return new List<SerialPair<string, string>>();
                }
                var serial = new List<SerialPair<string, string>>(this.data.Count);
                foreach (var pair in this.data.ToArray())
                {
                    var p = new SerialPair<string, string>(pair.Key, pair.Value != null ? pair.Value.ToString() : "");
                    serial.Add(p);
                }
                return serial;
            }
        }

        /// <summary>
        /// Adds the entry or overwrites an existing one; with the default comparer, "Name" and
        /// "name" are the same key. A null bag is created here first.
        /// </summary>
        public void Add(string key, object value)
        {
            if (this.data == null)
            {
                this.data = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }

            if (data.ContainsKey(key))
            {
                data[key] = value;
            }
            else
                data.Add(key, value);
        }

        /// <summary>
        /// A public property of this type with exactly that name wins over a bag entry, so "fields"
        /// returns the list itself converted to text. Otherwise a missing key leaves value null,
        /// and the result is whatever ToStringNotnull gives for null.
        /// </summary>
        public string GetField(string field)
        {
            PropertyInfo info = this.GetType().GetProperty(field);
            if (info == null)
            {
                if (data == null || data.Count == 0)
                    return "";
                object value = null;
                data.TryGetValue(field, out value);
                return Extensions.ToStringNotnull(value);
            }
            object val = info.GetValue(this, null);

            return Extensions.ToStringNotnull(val);
        }

        public static void SetPayload(VizPayload payload, object data)
        {
            // Copies each public property of data into the payload under the property's name,
            // overwriting entries with the same name.
            var properties = data.GetType().GetProperties();
            foreach (var pInfo in properties)
            {
                payload.Add(pInfo.Name, pInfo.GetValue(data, null));
            }
        }

        public static T Build<T>(object data)
        {
            // T needs a public parameterless constructor and must be VizPayload or derive from it;
            // otherwise the cast below yields null and the Add inside SetPayload throws.
            T instance = (T)Activator.CreateInstance(typeof(T));
            SetPayload(instance as VizPayload, data);
            return instance;
        }

        /// <summary>
        /// Dictionaries are copied as they are, lists of TorrozaExpando become JSON under keys "1",
        /// "2", ..., and other objects are flattened by their public properties.
        /// </summary>
        public static VizPayload Build(object item)
        {
            VizPayload ret = new VizPayload();
            
            // The type test matches Dictionary<string, object> and its subclasses only; other
            // dictionary types fall through to property flattening. Keys that differ only by case
            // end up in a single entry, and the last one copied wins.
            if (item is Dictionary<string, object>)
            { 
                var dico = item as Dictionary<string, object>;
                foreach (var k in dico.Keys)
                {
                    ret.Add(k, dico[k]);
                }
            }
            else if (item is List<TorrozaExpando>)
            {
                // Entries are keyed "1", "2" and so on, in list order.
                int index = 1;
                foreach (var d in item as List<TorrozaExpando>)
                {
                    ret.Add(index.ToString(), d.ToJson());
                    index++;
                }

            } else { 
            var properties = item.GetType().GetProperties();
            
            foreach (var p in properties)
            {
                // A generic collection becomes one string through FlatDictionary or FlatList,
                // using the first matching interface; other collections become "".
                // A property declared as a collection interface is matched by its own type too.
                if (p.PropertyType.IsGenericType && (p.PropertyType.GetInterface("ICollection") != null || p.PropertyType.GetInterface("ICollection`1") != null))
                {
                    var value = p.GetValue(item, null);
                    object conversion = "";
                    foreach (var interfaceType in new[] { p.PropertyType }.Concat(p.PropertyType.GetInterfaces()))
                    {
                        if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                        {
                            // The type arguments come from the matched interface. For example, a
                            // Dictionary<string,int> property matches IDictionary<string,int> and
                            // calls FlatDictionary<string,int>.
                            conversion = typeof(VizPayload).GetMethod("FlatDictionary").MakeGenericMethod(interfaceType.GetGenericArguments()).Invoke(null, new[] { value });
                            break;
                        }
                        else if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(IList<>))
                        {
                            conversion = typeof(VizPayload).GetMethod("FlatList").MakeGenericMethod(interfaceType.GetGenericArguments()).Invoke(null, new[] { value });
                            break;
                        }

                    }
                    ret.Add(p.Name, conversion);
                }
                
                else
                {
                    // Strings pass through CleanInvalidXmlChars so they contain only characters
                    // XML can hold; null strings are stored as null.
                    if (p.PropertyType == typeof(string))
                    {
                        var value = p.GetValue(item, null);
                        if (value != null)
                            ret.Add(p.Name, XmlHelper.CleanInvalidXmlChars(value.ToString()));
                        else
                            ret.Add(p.Name, value);
                            
                    } else { 
                    // Other values are stored as they are and turned into text only when fields is
                    // read.
                    ret.Add(p.Name, p.GetValue(item, null));
                    }
                }
            }
            } 
            return ret;
        }

        /// <summary>
        /// Writes each pair as "key":"value" joined by commas, with no braces and no escaping.
        /// {a:1, b:2} gives "a":"1","b":"2". A null or empty dictionary gives "".
        /// </summary>
        public static string FlatDictionary<TKey, TValue>(IDictionary<TKey, TValue> data)
        {
            StringBuilder sb = new StringBuilder();
            if (data != null)
            {
                foreach (var item in data)
                {
                    sb.AppendFormat("\"{0}\":\"{1}\",", item.Key, item.Value);
                }
            }
            return sb.ToString().TrimEnd(',');
        }

        /// <summary>
        /// Quotes each item and joins them with commas, so ["x","y"] gives "x","y". A null or empty
        /// list gives "".
        /// </summary>
        public static string FlatList<TKey>(IList<TKey> data)
        {
            StringBuilder sb = new StringBuilder();
            if (data != null)
            {
                foreach (var item in data)
                {
                    sb.AppendFormat("\"{0}\",", item);
                }
            }
            return sb.ToString().TrimEnd(',');
        }
    }
}
