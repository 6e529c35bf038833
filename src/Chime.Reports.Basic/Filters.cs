/*
 * Defines the string keys that drill-down links use to name a statistic, and a fixed map from each
 * key to the SessionStateFilter used when fetching session details. The same strings are also
 * compared against session state text in InboundVsAnsweredChats.
 */
using DataLayer;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Chime.Reports.Basic
{
    internal static class Filters
    {
        public const string Answered = "Answered";
        public const string ASA = "ASA";
        public const string AcceptanceRate = "AcceptanceRate";
        public const string Disconnected = "Disconnected";
        public const string Waiting = "Waiting";
        public const string Dropped = "Dropped";
        public const string TimedOut = "TimedOut";
        public const string Total = "Total";
        public const string QueueUnavailable = "QueueUnavailable";
        public const string Deflected = "Deflected";
        public const string RolledOver = "RolledOver";
        /// <summary>
        /// Answered and ASA map to the same filter. AcceptanceRate ORs three flags together, so
        /// SessionStateFilter values are combined as bit flags. The map is wrapped read-only, so
        /// callers cannot add keys, and lookups are case-sensitive.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, SessionStateFilter> FilterMap = new ReadOnlyDictionary<string, SessionStateFilter>(
            new Dictionary<string, SessionStateFilter>()
            {
                [Answered] = SessionStateFilter.AnsweredOrAdded,
                [ASA] = SessionStateFilter.AnsweredOrAdded,
                [AcceptanceRate] = SessionStateFilter.AnsweredOrAdded | SessionStateFilter.Dropped | SessionStateFilter.TimedOut,
                [Disconnected] = SessionStateFilter.Disconnected,
                [Waiting] = SessionStateFilter.Waiting,
                [Dropped] = SessionStateFilter.Dropped,
                [TimedOut] = SessionStateFilter.TimedOut,
                [Total] = SessionStateFilter.Total,
                [QueueUnavailable] = SessionStateFilter.QueueUnavailable,
                [Deflected] = SessionStateFilter.Deflected,
                [RolledOver] = SessionStateFilter.RolledOver,
            });
        /// <summary>
        /// Returns true only for the eleven keys above. "Inbound", which InboundVsAnsweredChats
        /// uses in its links, is not one of them. A null argument throws, because the underlying
        /// Dictionary rejects null keys.
        /// </summary>
        public static bool IsValidFilter(string filter)
        {
            return FilterMap.ContainsKey(filter);
        }
    }
}
