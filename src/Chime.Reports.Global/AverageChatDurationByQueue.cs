/*
 * Charts the mean connected time of chats in each queue, in seconds, and hands drill-downs to the
 * shared durations grid. It follows the same group-then-average path as the ASA report. It differs
 * only in the timing field it averages and in the CSV heading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;

// ReSharper disable once CheckNamespace
namespace Chime.Reports.Global
{
    public class AverageChatDurationByQueue : IGlobalReport, IDrillDownReport
    {
        public bool StartOnly => false;

        public string Title => "Average Chat Duration by Queue";

        public string ChartType => "column3d";

        public ChartBase Global(ReportParams p)
        {
            var data = DataLayer.ReportData.Instance.GetByQueueChatDurationData(p.QueueIds,
                p.StartTime, p.EndTime);
            var names = data.Select(data1 => new Tuple<string, int>(data1.QueueName, data1.QueueID)).Distinct();
            var summarized = new Dictionary<Tuple<string, int>, TimeSpan>();
            foreach (var name in names)
            {
                // A session with no connected time enters the average as zero, pulling the queue's
                // mean down instead of being skipped.
                var summary = ReportTimeUtilities.AverageTimeSpan(data.Where(ts => ts.QueueName == name.Item1).Select(times => times.ConnectedTime.GetValueOrDefault()).ToList());
                summarized.Add(name, summary);
            }
            var desc = $"{Title} between {p.StartTimeFormatted} and {p.EndTimeFormatted}";
            // TotalSeconds is emitted with the invariant culture, so a 2m 30s average becomes the
            // value 150 whatever the server locale, and the link carries the queue ID.
            var durationByQueue = summarized.Select(kv =>
                new ChartData(kv.Key.Item1, kv.Value.TotalSeconds.ToString(CultureInfo.InvariantCulture), this.DrilldownLink(kv.Key.Item2, p.StartTime, p.EndTime))).ToArray();

            var chart = new Chart(ChartInfo.TimeScaled(desc), durationByQueue)
            {
                LeaveLabelsAlone = true
            };
            if (p.IsCsv)
            {
                chart.CsvHeadings.Add("Queue Name");
                chart.CsvHeadings.Add("Average Chat Duration (seconds)");
            }
            return chart;
        }

        public GridResult DrillDown(string parameters)
        {
            return DrillDownHelpers.Durations(parameters);
        }
    }
}
