/*
 * Builds one dashboard row for a guest. It is built either from an e-mail address alone or from
 * the guest's stored sessions, optionally limited to one queue. Session counts and connected-time
 * average and total come from the same filtered list. Both durations pass through one shared
 * formatter, and ToString renders the row as indented JSON.
 */
using System;
using System.Linq;
using Chime.Utils;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Dashboard
{
    /// <summary>
    /// A guest and the statistics of their sessions (in one queue, or in all when the queue id is -1).
    /// </summary>
    public class SeekerInfo
    {
        public SeekerInfo(string seekerEmail)
        {
            // -1 marks a row with no stored guest behind it, and the session counts stay at 0.
            SeekerID = -1;
            SeekerEmail = seekerEmail;
            SeekerName = seekerEmail;
            AverageDuration = Format(TimeSpan.Zero);
            TotalDuration = Format(TimeSpan.Zero);
        }

        public SeekerInfo(Seeker seeker, int queueId = -1)
        {
            SeekerID = seeker.SeekerID;
            SeekerEmail = seeker.Email;
            SeekerName = (seeker.FirstName + " " + seeker.LastName).Trim();
            // A queueId of -1 keeps every session; any other value keeps only that queue's
            // sessions.
            var sessions = seeker.Sessions.Where(s => queueId == -1 || s.QueueID == queueId).ToList();
            SessionCount = sessions.Count;
            ResolvedSessions = sessions.Count(s => s.Resolved);
            UnresolvedSessions = SessionCount - ResolvedSessions;
            // Sessions with no ConnectedTime are still counted above but are left out of the
            // average and the total.
            var durations = sessions.Where(s => s.ConnectedTime.HasValue).Select(s => s.ConnectedTime.Value).ToList();
            AverageDuration = Format(ReportTimeUtilities.AverageTimeSpan(durations));
            TotalDuration = Format(ReportTimeUtilities.SumTimeSpan(durations));
        }

        public int SeekerID { get; set; }
        public string SeekerName { get; set; }
        public string SeekerEmail { get; set; }
        public int SessionCount { get; set; }
        public int ResolvedSessions { get; set; }
        public int UnresolvedSessions { get; set; }
        public string AverageDuration { get; set; }
        public string TotalDuration { get; set; }

        private static string Format(TimeSpan duration)
        {
            // Hours come from TotalHours, so they run past 24: 26 h 5 min 7 s gives "26:05:07".
            return $"{(int)duration.TotalHours:00}:{duration:mm\\:ss}";
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
