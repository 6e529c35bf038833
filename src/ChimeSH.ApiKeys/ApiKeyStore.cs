/*
 * Holds agents' API keys in memory, keyed by the key Guid, filled from non-archived Expert rows by
 * Initialize and kept in step with the database by AddKey and RemoveKey, which both write through
 * Save. Lookups by key or login name read only memory, so Initialize must run before them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DataLayer.Data;
using log4net;

namespace ChimeSH.ApiKeys
{
    /// <summary>The agents' API keys: read from the Expert table at start, kept in memory, and written back on each change.</summary>
    public static class ApiKeyStore
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Keyed by the key Guid, so a lookup by login name scans every value.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, ApiKey> Keys = new ConcurrentDictionary<Guid, ApiKey>();

        public static void Initialize()
        {
            using (var db = DataExtensions.GetContext())
            {
                // Clearing first makes a repeated Initialize drop keys that are gone from the
                // database.
                Keys.Clear();
                foreach (var expert in db.Experts.Where(e => e.ApiKey != null && !e.IsArchived).ToList())
                {
                    // A row without a creation time gets the load time instead.
                    Keys[expert.ApiKey.Value] = new ApiKey(expert.LoginName, expert.ApiKey.Value, expert.ApiKeyCreated ?? DateTime.UtcNow);
                }
            }
            Log.Info($"{Keys.Count} API keys loaded");
        }

        public static List<ApiKey> GetKeys() => Keys.Values.OrderBy(k => k.LoginName).ToList();

        public static ApiKey GetKeyForUser(string loginName) => Keys.Values.FirstOrDefault(k => string.Equals(k.LoginName, loginName, StringComparison.OrdinalIgnoreCase));

        public static void AddKey(ApiKey key)
        {
            // The database is written before memory, so a failing Save leaves the key out of
            // memory too.
            Save(key.LoginName, key.Key, key.Created);
            Keys[key.Key] = key;
        }

        public static void RemoveKey(Guid key)
        {
            if (Keys.TryRemove(key, out var removed))
            {
                // Clears key and creation time on every Expert row with that login name.
                Save(removed.LoginName, null, null);
            }
        }

        private static void Save(string loginName, Guid? key, DateTime? created)
        {
            using (var db = DataExtensions.GetContext())
            {
                foreach (var expert in db.Experts.Where(e => e.LoginName == loginName))
                {
                    expert.ApiKey = key;
                    expert.ApiKeyCreated = created;
                }
                db.SubmitChanges();
            }
        }
    }
}
