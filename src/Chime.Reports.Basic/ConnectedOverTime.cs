/*
 * Counts connected chats per time interval and plots the counts as a line chart, with each point
 * linking to a drill-down of that interval's sessions. Global and Queue produce the same chart.
 * The drill-down lists session details for the ids encoded in the link, keeping only sessions that
 * have an expert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;

namespace Chime.Reports.Basic
{
    public class ConnectedOverTime : IQueueReport, IGlobalReport, IDrillDownReport
    {
        public bool StartOnly => false;
        public string Title => "Number of Connected Chats";
        public string ChartType => "line";
        public ReportCategory Category => ReportCategory.Basic;

        public ChartBase Global(ReportParams p)
        {
            return GetConnectedOverTime(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            return GetConnectedOverTime(p);
        }

        private Chart GetConnectedOverTime(ReportParams p)
        {
            var formatIntervals = ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);

            var sessionStartTimes = ReportData.Instance.GetConnectedSessionStartTimes(p.QueueIds, p.StartTime, p.EndTime);

            var queueIdStr = p.QueueIds.ConcatQueueIds();
            var chartData = formatIntervals.Intervals.Select(r =>
            {
                string label = p.ConvertDate(r.Item1, "O");
                // Counts the start times inside the interval, with both bounds inclusive, and
                // formats the count with the invariant culture.
                string data = sessionStartTimes.Count(s => s >= r.Item1 && s <= r.Item2).ToString(CultureInfo.InvariantCulture);
                string link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2);
                return new { label, data, link };
            }).ToArray();

            var chart = new Chart(
                ChartInfo.IntData("Connected Over Time between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted),
                chartData.Select(kv => new ChartData(kv.label, kv.data, kv.link)).ToArray());
            // Column headings are added only for CSV output, and the date heading carries the
            // offset's display name.
            if (p.IsCsv)
            {
                chart.CsvHeadings.Add("Date " + p.Offset.DisplayName);
                chart.CsvHeadings.Add("Connected Chats");
            }
            return chart;
        }

        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs(parameters);
            var deets = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime);
            // Sessions with a null or empty expert are dropped, and the rest are ordered by id
            // before the grid is built.
            deets = deets.Where(sd => !string.IsNullOrEmpty(sd.expert)).OrderBy(i => i.id).ToList();

            var gr = GridHelpers.BasicDetailsGrid(deets);
            // Whether the queue-name column is added depends on how many queue ids the drill-down
            // arguments carry.
            DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, deets, gr);

            return gr;
        }
    }
}
