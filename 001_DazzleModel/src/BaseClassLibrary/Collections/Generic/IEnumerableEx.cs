using System.Collections.Generic;
using System.Linq;

namespace Dazzle.BaseClassLibrary.Collections.Generic
{
    public static class IEnumerableEx
    {
        public static string StringJoin(IEnumerable<string> items, string separator)
        {
            return string.Join(separator, items);
        }

        /// <summary>
        /// A new list holding the same elements, so later changes to the source are not seen.
        /// </summary>
        public static IEnumerable<T> CopyShallow<T>(this IEnumerable<T> source)
        {
            return new List<T>(source);
        }

        public static bool ContainsAny<T>(this IEnumerable<T> source, IEnumerable<T> candidates, IEqualityComparer<T> comparer)
        {
            return candidates.Any(candidate => source.Contains(candidate, comparer));
        }
    }
}
