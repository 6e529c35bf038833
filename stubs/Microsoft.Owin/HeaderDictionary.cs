// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Owin
{
    /// <summary>Request or response headers of the OWIN environment (names case-insensitive).</summary>
    public class HeaderDictionary : IEnumerable<KeyValuePair<string, string[]>>
    {
        private readonly IDictionary<string, string[]> _store;

        public HeaderDictionary(IDictionary<string, string[]> store)
        {
            _store = store;
        }

        public string this[string key]
        {
            get => _store.TryGetValue(key, out var values) && values != null ? string.Join(",", values) : null;
            // Only null removes the header here; Katana's header setter also removes it for an
            // empty or whitespace value.
            set
            {
                if (value == null)
                {
                    _store.Remove(key);
                }
                else
                {
                    _store[key] = new[] { value };
                }
            }
        }

        public IList<string> GetValues(string key) => _store.TryGetValue(key, out var values) ? values : null;

        public void Append(string key, string value) => _store[key] = (GetValues(key) ?? new string[0]).Concat(new[] { value }).ToArray();

        public bool Remove(string key) => _store.Remove(key);

        public IEnumerator<KeyValuePair<string, string[]>> GetEnumerator() => _store.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
