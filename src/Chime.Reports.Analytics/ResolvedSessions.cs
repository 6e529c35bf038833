/*
 * Lists resolved sessions for the requested queues and window as a grid, drawn with
 * GridHelpers.UnresolvedGrid for both scopes. The global entry also passes the queue count, the
 * rows and the grid to AddQueueNameColumnForGlobals. The queue entry returns the grid unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;

namespace Chime.Reports.Analytics
{
    public class ResolvedSessions : IQueueReport, IGlobalReport
    {
        public bool StartOnly
        {
            get { return false; }
        }
        public string Title
        {
            get { return "Resolved Sessions"; }
        }

        public string ChartType
        {
            get { return "extjsgrid"; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Analytics; }
        }

        public ChartBase Queue(ReportParams p)
        {
            return GridHelpers.UnresolvedGrid(DashboardData.Instance.GetResolvedSessionDetails(p.QueueIds, p.StartTime, p.EndTime), p.IsCsv, p.Offset);
        }

        public ChartBase Global(ReportParams p)
        {
            var data = DashboardData.Instance.GetResolvedSessionDetails(p.QueueIds, p.StartTime, p.EndTime);
            var grid = GridHelpers.UnresolvedGrid(data, p.IsCsv, p.Offset);
            // Called after the grid is built because it takes the finished grid along with the
            // same rows.
            DrillDownHelpers.AddQueueNameColumnForGlobals(p.QueueIds.Count, data, grid);
            return grid;
        }
    }
}
