/*
 * Gives a MemoryCache entry both a sliding and an absolute lifetime, which one CacheItemPolicy
 * cannot carry at once. A placeholder entry under ABS_PREFIX + key expires absolutely, and the
 * real entry, which slides, depends on it through a change monitor. The real entry is therefore
 * evicted when either limit is reached. ContainsWithBothExpirations requires both entries to be
 * present.
 */
using System;
using System.Linq;
using System.Runtime.Caching;

namespace Norvitro.DataPlatform.Core.Extensions
{
    /// <summary>
    /// Use both AbsoluteExpiration, SlidingExpiration
    /// </summary>
    public static class ObjectCacheExtensions
    {
        /// <summary>
        /// Both methods build the marker key from this prefix, so it must stay the same between
        /// adding and checking.
        /// </summary>
        public static string ABS_PREFIX = "Absolute_";

        public static void AddBothExpirations(this MemoryCache cache, string key, object value, DateTimeOffset absoluteExpiration, TimeSpan slidingExpiration, CacheEntryUpdateCallback callbackUpdate)
        {
            string absKey = ABS_PREFIX + key;

            CacheItemPolicy policyAbsolute = new CacheItemPolicy();
            policyAbsolute.AbsoluteExpiration = absoluteExpiration;
            policyAbsolute.UpdateCallback = callbackUpdate;

            // The marker is stored before the monitor is created because the monitor tracks it by
            // key.
            cache.Set(absKey, new object(), policyAbsolute);

            // create a cache entry change monitor (which creates a dependency on that key)
            var ccm = cache.CreateCacheEntryChangeMonitor(new string[] { absKey });

            CacheItemPolicy policy = new CacheItemPolicy();
            policy.ChangeMonitors.Add(ccm); // add the CacheEntryChangeMonitor

            policy.SlidingExpiration = slidingExpiration;
            cache.Set(key, value, policy);
        }

        public static bool ContainsWithBothExpirations(this MemoryCache cache, string key)
        {
            string absKey = ABS_PREFIX + key;
            return cache.Contains(absKey) && cache.Contains(key);
        }
    }
}
