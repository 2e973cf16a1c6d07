// Stand-in for ServiceStack.Caching (not served on NuGet here): the cache client and its in-memory
// implementation.
using System;
using System.Collections.Concurrent;

namespace ServiceStack.Caching
{
    /// <summary>
    /// ServiceStack's ICacheClient also declares Add, Replace, Increment, Decrement, GetAll,
    /// SetAll, RemoveAll and FlushAll, which this interface lacks.
    /// </summary>
    public interface ICacheClient
    {
        T Get<T>(string key);
        bool Set<T>(string key, T value);
        bool Set<T>(string key, T value, TimeSpan expiresIn);
        bool Remove(string key);
    }

    /// <summary>Values kept in this process, each until its expiry if it has one.</summary>
    public class MemoryCacheClient : ICacheClient
    {
        readonly ConcurrentDictionary<string, Tuple<object, DateTime?>> entries = new ConcurrentDictionary<string, Tuple<object, DateTime?>>();

        public T Get<T>(string key)
        {
            Tuple<object, DateTime?> entry;
            if (!entries.TryGetValue(key, out entry))
                return default(T);
            if (entry.Item2.HasValue && entry.Item2.Value <= DateTime.UtcNow)
            {
                entries.TryRemove(key, out entry);
                return default(T);
            }
            return entry.Item1 is T ? (T)entry.Item1 : default(T);
        }

        public bool Set<T>(string key, T value)
        {
            entries[key] = Tuple.Create((object)value, (DateTime?)null);
            return true;
        }

        public bool Set<T>(string key, T value, TimeSpan expiresIn)
        {
            entries[key] = Tuple.Create((object)value, (DateTime?)DateTime.UtcNow.Add(expiresIn));
            return true;
        }

        public bool Remove(string key)
        {
            Tuple<object, DateTime?> entry;
            return entries.TryRemove(key, out entry);
        }
    }
}
