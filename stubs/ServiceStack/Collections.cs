// Stand-in for ServiceStack's collection helpers (not served on NuGet here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServiceStack
{
    public static class EnumerableExtensions
    {
        public static List<To> Map<To, From>(this IEnumerable<From> items, Func<From, To> converter)
        {
            return items.Select(converter).ToList();
        }
    }
}
