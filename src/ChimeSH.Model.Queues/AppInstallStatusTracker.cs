using System;
using System.Collections.Concurrent;
using System.Linq;

namespace ChimeSH.Model.Queues
{
    /// <summary>Collects the progress messages of the Teams app installations running in the background, for the admin page to poll.</summary>
    public static class AppInstallStatusTracker
    {
        /// <summary>
        /// Keyed by operation id and held only in process memory; the admin page reads it through
        /// GetAppInstallStatus.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, AppInstallStatus> Operations = new ConcurrentDictionary<Guid, AppInstallStatus>();

        public static void Debug(Guid operationId, string message) => Add(operationId, message, false, false);

        public static void Error(Guid operationId, string message) => Add(operationId, message, true, true);

        public static void Success(Guid operationId, string message) => Add(operationId, message, true, false);

        /// <summary>A copy of the operation's status, taken while no message is being added, or null for an unknown operation.</summary>
        public static AppInstallStatus GetAppInstallStatus(Guid operationId)
        {
            if (!Operations.TryGetValue(operationId, out var status))
            {
                return null;
            }
            lock (status)
            {
                var copy = new AppInstallStatus { IsComplete = status.IsComplete, IsError = status.IsError, LastUpdateUTC = status.LastUpdateUTC };
                copy.Messages.AddRange(status.Messages);
                return copy;
            }
        }

        private static void Add(Guid operationId, string message, bool complete, bool error)
        {
            // Every Add first drops operations whose last update is more than a day old. Nothing
            // else in this class removes entries, so stale ones go only when some later message
            // arrives.
            foreach (var old in Operations.Where(o => o.Value.LastUpdateUTC < DateTime.UtcNow.AddDays(-1)).Select(o => o.Key).ToList())
            {
                Operations.TryRemove(old, out _);
            }
            var status = Operations.GetOrAdd(operationId, id => new AppInstallStatus());
            // Locks the status object itself, the same lock GetAppInstallStatus takes, so a reader
            // never copies a half-updated message list.
            lock (status)
            {
                status.Messages.Add(message);
                // OR-ed in: once an operation is complete or failed it stays so, even if Debug
                // messages follow.
                status.IsComplete |= complete;
                status.IsError |= error;
                status.LastUpdateUTC = DateTime.UtcNow;
            }
        }
    }
}
