/*
 * Base for typed configuration collections: a subclass supplies the collection type, the element
 * name and a key selector, and gains typed add, remove and lookup by key or by index.
 */
using System.Configuration;

namespace Norvitro.DataPlatform.Core.Config
{
    public abstract class GenericConfigurationElementCollection<K, V> : ConfigurationElementCollection
           where V : ConfigurationElement, new()
    {
        public abstract override ConfigurationElementCollectionType CollectionType { get; }

        protected override ConfigurationElement CreateNewElement()
        {
            return new V();
        }

        /// <summary>
        /// Passes the base class's untyped key request on to the subclass selector, casting each
        /// element to V.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return GetElementKey((V)element);
        }

        public void Add(V element)
        {
            BaseAdd(element);
        }

        public void Remove(K key)
        {
            BaseRemove(key);
        }

        public V this[K key]
        {
            get { return (V)BaseGet(key); }
        }

        public V this[int index]
        {
            get { return (V)BaseGet(index); }
        }

        protected abstract override string ElementName { get; }

        protected abstract K GetElementKey(V element);
    }
}
