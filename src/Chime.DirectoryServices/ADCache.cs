using Chime.Enums;
using Chime.Utils;

using System.Collections.Generic;

namespace Chime.DirectoryServices
{
    /// <summary>
    /// A helper class to perform `dictionary key checks`
    /// </summary>
    static class ADCache
    {
        //<summary>
        //Checks if the requested values were queried before.
        //Returns null if one or more of them is missing in the cache.
        //</summary>
        //<param name="cache">the in-memory transcient Cache</param>
        //<param name="lookupKey">(e.g.- CN)</param>
        //<param name="desiredProperties">`DistinguishedName` or others</param>
        //<returns>a null or a valid Key Value pair</returns>
        public static Dictionary<string, string> CheckCache(MultiKeyDictionary<string, string, string> cache, string lookupKey, params NameProperty[] desiredProperties)
        {
            // A new dictionary keyed by each property's Display name, so changing it leaves the
            // cache untouched.
            var cloned = new Dictionary<string, string>();
            var foundCount = 0;
            foreach (var prop in desiredProperties)
            {
                if (cache.ContainsKeys(lookupKey, prop.Display))
                {
                    cloned[prop.Display] = cache[lookupKey][prop.Display];
                    foundCount++;
                }
            }

            // All or nothing: if one desired property is missing, the result is null and the
            // caller must query again. With no desired properties, the result is an empty
            // dictionary, not null.
            return foundCount != desiredProperties.Length
                ? null
                : cloned;
        }
    }
}
