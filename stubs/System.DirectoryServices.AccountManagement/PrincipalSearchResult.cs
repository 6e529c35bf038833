// Stand-in for System.DirectoryServices.AccountManagement (Mono has none): only the members Chime calls.
using System.Collections;
using System.Collections.Generic;

namespace System.DirectoryServices.AccountManagement
{
    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> _items;

        internal PrincipalSearchResult(List<T> items)
        {
            _items = items;
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Releases nothing here, unlike the library, which frees its search resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
