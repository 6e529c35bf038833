// Stand-in for the CsQuery package (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;

namespace CsQuery.ExtensionMethods
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> list, Action<T> action)
        {
            foreach (var item in list)
            {
                action(item);
            }
        }
    }
}
