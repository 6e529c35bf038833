/*
 * Plots declined or ignored chats per queue across time buckets, as one line per queue. The bucket
 * list from GetFormatAndIntervals drives both the x-axis labels and each series, so every series
 * has one point per label in the same order. Each point carries a drill link scoped to its queue
 * and bucket.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs.Report;

// ReSharper disable once CheckNamespace
namespace Chime.Reports.Global
{
    public class AbandonedOverTimeByQueue : IGlobalReport, IDrillDownReport
    {

        public bool StartOnly => false;

        public string Title => "Declined/Ignored by Queue Over Time";
        public string ChartType => "scrollline2d";

        public ChartBase Global(ReportParams p)
        {
            var format = ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);
            var abdData =  ReportData.Instance.GetAbandonedOverTimeByQueue(p.QueueIds, p.StartTime, p.EndTime);

            var dataMap = new Dictionary<string, List<Tuple<string, string>>>();
            foreach (var queue in p.QueueIds)
            {
                // A bucket counts the sessions that start on or between its start and end times;
                // for example, sessions at 09:10 and 09:50 give 2 for a 09:00–10:00 bucket.
                var datesWithLinks = format.Intervals.Select((r) => new
                {
                    date = r.Item1.ToString("O"),
                    count = abdData.Count(s => s.SessionStartTime >= r.Item1 && s.SessionStartTime <= r.Item2 && s.QueueID == queue),
                    link = this.DrilldownLink(queue.ToString(), r.Item1, r.Item2)
                }).ToList();

                var name = QueueData.Instance.GetQueueName(queue);
                // Series are keyed by queue name, and a queue whose name lookup returns null gets
                // no series.
                if(name != null)
                    dataMap.Add(name, datesWithLinks.Select((sd) => new Tuple<string, string>(sd.count.ToString(CultureInfo.InvariantCulture), sd.link)).ToList());
            }

            // On-screen labels keep the round-trip ISO form, while CSV output converts them
            // through ReportParams.ConvertDate.
            var dateLabels = format.Intervals.Select((lbl) => !p.IsCsv ? lbl.Item1.ToString("O") : p.ConvertDate(lbl.Item1, "O")).ToList();
            var chart = new MultiSeriesChart(ChartInfo.IntData($"{Title} between {p.StartTimeFormatted} and {p.EndTimeFormatted}"), dateLabels, dataMap)
            {
                LabelHeader = "Date " + p.Offset.DisplayName
            };
            return chart;
        }

        public GridResult DrillDown(string parameters)
        {
            return DrillDownHelpers.Abandoned(parameters);
        }
    }
}
