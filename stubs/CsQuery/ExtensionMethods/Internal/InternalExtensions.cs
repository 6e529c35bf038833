// Stand-in for the CsQuery package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace CsQuery.ExtensionMethods.Internal
{
    public static class InternalExtensions
    {
        public static void AddRange<T>(this ICollection<T> target, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                target.Add(item);
            }
        }

        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);
    }
}
