/*
 * Dashboard view model summarizing one seeker: name, id, session totals, resolved and unresolved
 * counts, durations, session history and queue grid rows.
 */
using ChimeSH.Model.Common;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Queue;
using Nancy;
using System.Collections.Generic;


namespace ChimeSH.Model.Dashboard
{
    public class SeekerInfoModel : ModelBase
    {
        public string SeekerName { get; set; }
        public int SeekerID { get; set; }
        public int SessionCount { get; set; }
        public int ResolvedSessions { get; set; }
        public int UnresolvedSessions { get; set; }
        public string AverageDuration { get; set; }
        public string TotalDuration { get; set; }
        public List<SessionDetails> History { get; set; }
        public List<QueueGridData> Queues { get; set; }

        /// <summary>
        /// History starts as an empty list, so it is never null, even under the summary
        /// constructor, which chains here.
        /// </summary>
        public SeekerInfoModel(NancyContext context) : base(context)
        {
            History = new List<SessionDetails>();
        }

        /// <summary>
        /// Copies the summary fields from the SeekerInfo; History stays empty and Queues holds the
        /// same list that was passed in.
        /// </summary>
        public SeekerInfoModel(NancyContext context, SeekerInfo data, List<QueueGridData> queues) : this(context)
        {
            AverageDuration = data.AverageDuration;
            ResolvedSessions = data.ResolvedSessions;
            SeekerID = data.SeekerID;
            SeekerName = data.SeekerName;
            SessionCount = data.SessionCount;
            UnresolvedSessions = data.UnresolvedSessions;
            TotalDuration = data.TotalDuration;
            Queues = queues;
        }
    }
}
