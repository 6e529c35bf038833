/*
 * Produces a grid of sessions and their session comments for the selected queues. Global and Queue
 * fetch the same rows and build the grid the same way. Global also sorts the rows by id and adds a
 * queue-name column sized by the queue count; Queue keeps rows in the order the data layer returns
 * them.
 */
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using System.Collections.Generic;
using System.Linq;

namespace Chime.Reports.Analytics
{
    public class SessionComments : IQueueReport, IGlobalReport
    {
        public bool StartOnly => false;
        public string Title => "Session Comments";
        public string ChartType => "extjsgrid";
        public ReportCategory Category => ReportCategory.Analytics;

        public ChartBase Global(ReportParams p)
        {
            var sessions = DashboardData.Instance.GetQueueSessionDetailsWithSessionComments(p.QueueIds,
                    p.StartTime, p.EndTime);

            // Sorting happens before the grid is built, so the global grid lists rows in ascending
            // id order.
            sessions = sessions.OrderBy(r => r.id).ToList();

            var retval = GridHelpers.SessionCommentsGrid(sessions, p.IsCsv, p.Offset);

            DrillDownHelpers.AddQueueNameColumnForGlobals(p.QueueIds.Count, sessions, retval);
            return retval;
        }

        public ChartBase Queue(ReportParams p)
        {
            var sessions = DashboardData.Instance.GetQueueSessionDetailsWithSessionComments(p.QueueIds,
                    p.StartTime, p.EndTime);
            return GridHelpers.SessionCommentsGrid(sessions, p.IsCsv, p.Offset);
        }
    }
}
