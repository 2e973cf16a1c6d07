/*
 * Key/value pair shaped for XmlSerializer: the key is written as a "name" attribute and the value
 * as a "value" element. It can be built empty, from a KeyValuePair, or from a key and a value. The
 * static constructor rejects type arguments that are neither marked serializable nor implement
 * ISerializable.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Norvitro.DataPlatform.API.Types
{
    [Serializable]
    public class SerialPair<K, V>
    {
        [XmlAttribute("name")]
        public K Key { get; set; }
        [XmlElement("value")]
        public V Value { get; set; }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create instances.
        /// </summary>
        public SerialPair()
        {
        }

        public SerialPair(KeyValuePair<K, V> kvp)
        {
            Key = kvp.Key;
            Value = kvp.Value;
        }

        public SerialPair(K key, V value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// Runs once per closed type, such as SerialPair&lt;string,string&gt;, before its first
        /// use. A failed check surfaces as a TypeInitializationException, and every later use of
        /// that closed type fails the same way.
        /// </summary>
        static SerialPair()
        {
            if (!typeof(K).IsSerializable && !typeof(ISerializable).IsAssignableFrom(typeof(K)))
            {
                throw new InvalidOperationException("A serializable Type is required");
            }
            if (!typeof(V).IsSerializable && !typeof(ISerializable).IsAssignableFrom(typeof(V)))
            {
                throw new InvalidOperationException("A serializable Type is required");
            }
        }
    }
}
