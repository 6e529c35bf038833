/*
 * Charts how many chats each queue declined or ignored in the range, with one column per row
 * returned by the data layer. Drill-downs go to the shared abandoned-chat grid, which the
 * over-time variant of this report also uses.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using DataLayer.DTOs.Report;

// ReSharper disable once CheckNamespace
namespace Chime.Reports.Global
{
    public class AbandonedByQueue : IGlobalReport, IDrillDownReport
    {
        public bool StartOnly => false;

        public string Title => "Declined/Ignored by Queue";
        public string ChartType => "column3d";
        public ChartBase Global(ReportParams p)
        {
            var data = ReportData.Instance.GetQueueAbandonedCounts(p.QueueIds, p.StartTime, p.EndTime);
            // Counts are written with the invariant culture so the chart and CSV get plain digits,
            // and each link covers the whole range for that queue.
            var chart = new Chart(ChartInfo.IntData($"{Title} between {p.StartTimeFormatted} and {p.EndTimeFormatted}"),
                data.Select(kv => new ChartData(kv.QueueName, kv.Count.ToString(CultureInfo.InvariantCulture), this.DrilldownLink(kv.QueueId, p.StartTime, p.EndTime))).ToArray())
            {
                LeaveLabelsAlone = true
            };
            if (p.IsCsv)
            {
                chart.CsvHeadings.Add("Queue Name");
                chart.CsvHeadings.Add("Declined/Ignored Chats");
            }
            return chart;
        }

        public GridResult DrillDown(string parameters)
        {
            return DrillDownHelpers.Abandoned(parameters);
        }
    }
}
