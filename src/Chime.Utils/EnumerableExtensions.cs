using System.Collections.Generic;
using System.Linq;

namespace Chime.Utils
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The items for a log line or a report: "[a, b, c]".
        /// </summary>
        public static string Stringify<T>(this IEnumerable<T> items)
        {
            // A null sequence gives "[]". Null items show as empty, as in "[1, , 3]".
            return "[" + string.Join(", ", (items ?? Enumerable.Empty<T>()).Select(i => i?.ToString())) + "]";
        }

        /// <summary>
        /// The items with the first of each key, in order.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> items, System.Func<T, TKey> key)
        {
            // Runs lazily: key is called once per item as the result is enumerated, and uses the
            // default equality of TKey.
            var seen = new HashSet<TKey>();
            foreach (var i in items)
            {
                if (seen.Add(key(i)))
                    yield return i;
            }
        }
    }
}
