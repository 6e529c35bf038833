/*
 * Lists, as a grid, disconnected sessions in which at least one expert record has the ExpertKill
 * or Kill decline reason. Global and Queue run the same query over p.QueueIds. Global also orders
 * the rows by id and passes the queue count, the rows and the grid to the queue-name column
 * helper.
 */
namespace Chime.Reports.Performance
{
    using Chime.FusionCharts;
    using Chime.ReportUtilities;
    using Chime.Utils;
    using DataLayer;
    using DataLayer.DTOs;
    using System;
    using System.Linq;

    public class KilledByManager
    : IQueueReport, IReport, IGlobalReport
    {
        public string Title
        {
            get
            {
                return " Chats Killed by Manager"; 
            }
        }

        public string ChartType
        {
            get { return "extjsgrid"; }
        }

        public bool StartOnly
        {
            get { return false; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Performance; }
        }

        public ChartBase Global(ReportParams p)
        {
            // A session is kept if any one of its SessionExperts carries either kill reason, so a
            // single killed expert is enough.
            var rows = DataLayer.DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime, p.EndTime, SessionStateFilter.Disconnected, s => s.SessionExperts.Any(se => se.DeclineReason == (int)ExpertDeclineReason.ExpertKill || se.DeclineReason == (int)ExpertDeclineReason.Kill)
);
            rows = rows.OrderBy(r => r.id).ToList();
            if(p.IsCsv)
            {
                // For CSV output, newlines in the seeker name become spaces so each session stays
                // on one line.
                rows.ForEach(r => r.seekerName = r.seekerName.Replace("\n", " "));
            }
            var result = GridHelpers.BasicDetailsGrid(rows, p.IsCsv, p.Offset);
            DrillDownHelpers.AddQueueNameColumnForGlobals(p.QueueIds.Count, rows, result);
            return result;
        }

        public ChartBase Queue(ReportParams p)
        {
            var rows = DataLayer.DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime, p.EndTime, SessionStateFilter.Disconnected, s => s.SessionExperts.Any(se => se.DeclineReason == (int)ExpertDeclineReason.ExpertKill || se.DeclineReason == (int)ExpertDeclineReason.Kill));
            if (p.IsCsv)
            {
                rows.ForEach(r => r.seekerName = r.seekerName.Replace("\n", " "));
            }
            // Unlike Global, these rows keep the order returned by the query and get no queue-name
            // column.
            return GridHelpers.BasicDetailsGrid(rows, p.IsCsv, p.Offset);
        }
        
    }
}
