/*
 * Holds pending key-value data per ID in a shared map: additions merge into what is there, reads
 * return a copy, and ClearSeekerData drops the entry. Every method ignores a null or empty ID.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace QueueBot.Teams
{
    /// <summary>
    /// Seeker data that arrives ahead of the chat it belongs to (web client form data, transfer links),
    /// kept by conversation or sender ID until the queue picks it up for the new session.
    /// </summary>
    public static class SeekerDataQueue
    {
        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Data = new ConcurrentDictionary<string, Dictionary<string, string>>();

        public static void AddSeekerData(string id, Dictionary<string, string> seekerData)
        {
            if (string.IsNullOrEmpty(id) || seekerData == null)
            {
                return;
            }

            // A new entry copies the caller's dictionary, and an existing one is merged under its
            // own lock with later values winning: {a=1} then {a=2, b=3} leaves {a=2, b=3}.
            Data.AddOrUpdate(id, key => new Dictionary<string, string>(seekerData), (key, existing) =>
            {
                lock (existing)
                {
                    foreach (var pair in seekerData)
                    {
                        existing[pair.Key] = pair.Value;
                    }
                }

                return existing;
            });
        }

        public static void SetNewSeekerQuestion(string id, string question)
        {
            // Stores the question under the key "question" and replaces any earlier one.
            AddSeekerData(id, new Dictionary<string, string> { ["question"] = question });
        }

        public static bool TryGetSeekerData(string id, out Dictionary<string, string> seekerData)
        {
            seekerData = null;
            if (string.IsNullOrEmpty(id) || !Data.TryGetValue(id, out var found))
            {
                return false;
            }

            lock (found)
            {
                // The copy is taken under the same lock the merge uses, so the caller never sees a
                // half-merged dictionary and can change the copy freely.
                seekerData = new Dictionary<string, string>(found);
            }

            return true;
        }

        public static void ClearSeekerData(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                Data.TryRemove(id, out _);
            }
        }
    }
}
