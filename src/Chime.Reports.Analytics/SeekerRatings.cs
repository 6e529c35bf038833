/*
 * Shows guest ratings per session as a grid for queue or global scope. Both paths fetch rated
 * sessions for p.QueueIds over the window and draw them with GridHelpers.RatingsGrid. Only the
 * global path sorts rows by session id and calls AddQueueNameColumnForGlobals; the queue path
 * keeps the order the data layer returns.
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
    public class SeekerRatings : IQueueReport, IGlobalReport
    {
        public bool StartOnly
        {
            get { return false; }
        }
        public string Title
        {
            get { return "Guest Ratings"; }
        }

        public string ChartType
        {
            get { return "extjsgrid"; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Analytics; }
        }

        public ChartBase Global(ReportParams p)
        {
            var list = DashboardData.Instance.GetQueueSessionDetailsWithRating(p.QueueIds, p.StartTime, p.EndTime);
            // Sorts ascending by id before building, so the grid and the queue-name helper both
            // receive the same ordered list.
            list = list.OrderBy(r => r.id).ToList();
            var grid = GridHelpers.RatingsGrid(list, p.IsCsv, p.Offset);
            DrillDownHelpers.AddQueueNameColumnForGlobals(p.QueueIds.Count, list, grid);
            return grid;
        }

        public ChartBase Queue(ReportParams p)
        {
            return GridHelpers.RatingsGrid(DashboardData.Instance.GetQueueSessionDetailsWithRating(p.QueueIds, p.StartTime, p.EndTime), p.IsCsv, p.Offset);
        }
    }
}
