using System.Collections.Generic;

namespace Chime.Utils
{
    /// <summary>
    /// A dictionary of dictionaries: values found by two keys, as cache[key1][key2].
    /// </summary>
    public class MultiKeyDictionary<TKey1, TKey2, TValue> : Dictionary<TKey1, Dictionary<TKey2, TValue>>
    {
        /// <summary>
        /// Whether there is a value for both keys.
        /// </summary>
        public bool ContainsKeys(TKey1 key1, TKey2 key2)
        {
            return TryGetValue(key1, out var inner) && inner != null && inner.ContainsKey(key2);
        }
    }
}
