using QueueBot.Interfaces;

namespace ChimeSH.Model.Dashboard
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DataLayer;
    using DataLayer.Data;
    using Chime.Utils;
    using System.Runtime.Caching;
    using DataLayer.DTOs.Dashboard;
    using DataLayer.DTOs.Monitoring;
    using QueueBot.Core;

    /// <summary>
    /// Keeps all the code for retrieving stats on the active sessions dashboard page.
    /// </summary>
    public static class MonitorSessionRepo
    {
        /// <summary>
        /// Short-lived cache of monitoring results, keyed by the requested queues.
        /// </summary>
        private static readonly MemoryCache MonitorCache = new MemoryCache("MonitorPanelCache", null);

        /// <summary>
        /// Returns a list of 'active' (not-closed, not-disconnected) sessions that fall under the provided queues.
        /// </summary>
        public static List<MonitorSession> GetMonitoringSessions(List<int> queueIds)
        {
            var key = GetCacheKey(queueIds);

            // An entry can expire between Contains and Get. In that case the null fallback returns
            // an empty list for this call instead of querying.
            if (MonitorCache.Contains(key))
            {
                // Callers receive the cached list instance itself, shared with every caller until
                // it expires.
                return (List<MonitorSession>)MonitorCache.Get(key) ?? new List<MonitorSession>();
            }

            List<MonitorSession> sessions;

            using (var context = DataExtensions.GetContext())
            {
                // Every session's QueueID must be a key in this map, or the QueueName lookup below
                // throws.
                var queues = context.Queues.Select(q => new { q.QueueID, q.Name }).ToDictionary(q => q.QueueID, q => q.Name);

                var sessionQuery = context.Sessions.InQueues(queueIds)
                                              .After(ChimeService.ServiceStartedAt)
                                              .FilterState(SessionStateFilter.Any);

                // The anonymous projection is translated to SQL. ToList ends the database query,
                // so the helper calls below run in memory, where they can be used.
                sessions =
                    ((from s in sessionQuery
                     select new
                     {
                         s.SessionID,
                         s.SessionsGUID,
                         s.SessionStartTime,
                         s.SeekerID,
                         SeekerData = s.MetaData,
                         Questions = s.Question.Questions,
                         s.SeekerStatus,
                         s.WaitTime,
                         s.ConnectedTime,
                         AllExperts = s.SessionExperts.Where(se => se.Participated).Select(se => se.ExpertID).ToList(),
                         ConnectedAt = s.SessionExperts.Where(se => se.Participated).Select(se => se.Timestamp).FirstOrDefault(),
                         s.StartedRoutingUTC,
                         s.QueueID
                     }).ToList().Select(s => new MonitorSession
                     {
                         SessionID = s.SessionID,
                         SessionGuid = s.SessionsGUID,
                         SessionStartedUTC = s.SessionStartTime.ToString("o"),
                         Seeker = GetSeekerInfo(s.SeekerID, s.SeekerData),
                         Question = s.Questions,
                         SessionState = SessionStateExtensions.DetermineSessionState(s.SeekerStatus, s.ConnectedTime),
                         WaitTimeSeconds = CalcSeconds(s.WaitTime, s.StartedRoutingUTC),
                         ConnectedTimeSeconds = CalcSeconds(s.ConnectedTime, s.ConnectedAt),
                         ConnectedAgentName = ConnectedAgentNames(s.AllExperts),
                         QueueId = s.QueueID,
                         QueueName = queues[s.QueueID]
                     }).ToList());
            }

            // Absolute 10-second expiry, so repeated dashboard polls in that window share one
            // query. Add leaves an existing entry in place when another request cached the same
            // key first.
            MonitorCache.Add(key, sessions, new DateTimeOffset(DateTime.Now.AddSeconds(10)));

            return sessions;
        }

        /// <summary>
        /// The key follows list order, so [1,2] gives "monitorPanel-1,2" and [2,1] gives
        /// "monitorPanel-2,1"; they are cached separately. An empty list gives "monitorPanel-".
        /// </summary>
        private static string GetCacheKey(List<int> queueIds)
        {
            return "monitorPanel-" + string.Join(",", queueIds);
        }

        /// <summary>
        /// Returns a simple POCO object that has both seeker ID and any first/last name/email info that could be parsed out of
        /// the session SeekerData, if present. When creating the monitoring object, this function will be called once 
        /// for each new object created, so the Dictionary is created each time this function is called.
        /// </summary>
        private static SeekerStub GetSeekerInfo(int seekerID, string seekerData)
        {
            SeekerDataDictionary seekerDataDictionary = new SeekerDataDictionary(seekerData);

            // When both name parts are empty the name is a single space.
            string name = seekerDataDictionary.Get("firstName") + " " + seekerDataDictionary.Get("lastName");
            string email = seekerDataDictionary.Get("email");

            return new SeekerStub { SeekerID = seekerID, SeekerName = name, SeekerEmail = email };
        }

        /// <summary>
        /// Returns the comma-separated names of the distinct agents that took part in a session.
        /// </summary>
        private static string ConnectedAgentNames(List<int> expertIds)
        {
            // Experts no longer in the pool are dropped rather than shown blank.
            var names = expertIds.Distinct().Select(id => ExpertPool.Instance.Get(id)).Where(e => e != null).Select(e => e.ExpertDN).ToList();

            return String.Join(", ", names);
        }

        /// <summary>
        /// A recorded duration wins. Otherwise the result is the time elapsed since the timestamp,
        /// and with neither it is 0. Math.Round rounds halves to even, so 2.5 s gives 2 and 3.5 s
        /// gives 4.
        /// </summary>
        private static int CalcSeconds(TimeSpan? timeSpan, DateTime? timestamp)
        {
            if (timeSpan != null)
            {
                return (int)Math.Round(timeSpan.GetValueOrDefault().TotalSeconds);
            }
            else if (timestamp != null)
            {
                DateTime utc = (DateTime)timestamp;

                if (utc.Kind != DateTimeKind.Utc)
                {
                    // SpecifyKind relabels the value without converting it, so a local or
                    // unspecified timestamp is assumed to already hold UTC.
                    utc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
                }

                return (int)Math.Round((DateTime.UtcNow - utc).TotalSeconds);
            }

            return 0;
        }
    }
}
