/*
 * Builds the basic session-details grid for one or more queues over the report's time range,
 * loading session rows with tags and handing them to the shared grid helper. The global and
 * per-queue paths share that flow; only the global one sorts rows by id and adds a queue-name
 * column.
 */
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using System.Linq;

namespace Chime.Reports.Analytics
{
    public class BasicDetails : IQueueReport, IGlobalReport
    {
        public bool StartOnly => false;
        public string Title => "Basic Details";
        public string ChartType => "extjsgrid";
        public ReportCategory Category => ReportCategory.Analytics;

        public ChartBase Global(ReportParams p)
        {
            var details = DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime, p.EndTime);
            details = details.OrderBy(r => r.id).ToList();

            if (p.IsCsv)
            {
                // For CSV output, line breaks in seeker names become spaces so each row stays on
                // one line.
                details.ForEach(r => r.seekerName = r.seekerName.Replace("\n", " "));
            }

            var result = GridHelpers.BasicDetailsGrid(details, p.IsCsv, p.Offset);
            DrillDownHelpers.AddQueueNameColumnForGlobals(p.QueueIds.Count, details, result);
            return result;
        }

        public ChartBase Queue(ReportParams p)
        {
            var details = DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime, p.EndTime);
            if (p.IsCsv)
            {
                // The per-queue path applies the same newline cleanup for CSV but keeps rows in
                // the order they were loaded.
                details.ForEach(r => r.seekerName = r.seekerName.Replace("\n", " "));
            }

            return GridHelpers.BasicDetailsGrid(details, p.IsCsv, p.Offset);
        }
    }
}
