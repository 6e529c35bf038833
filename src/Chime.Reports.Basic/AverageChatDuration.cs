/*
 * Builds the average-chat-duration column chart. The report range is split into time intervals,
 * the sessions in each interval are averaged, and the averages form one series whose points link
 * to a duration drill-down. Global and Queue share GetAvgChatDuration, and Queue also attaches a
 * duration trendline for p.QueueId. All session data for the range is loaded once, then filtered
 * in memory for each interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;

namespace Chime.Reports.Basic
{
    public class AverageChatDuration : IQueueReport, IGlobalReport, IDrillDownReport
    {
        public bool StartOnly => false;
        public string Title => "Average Chat Duration";
        public string ChartType => "scrollcolumn2d";
        public ReportCategory Category => ReportCategory.Basic;

        public ChartBase Global(ReportParams p)
        {
            return GetAvgChatDuration(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            var chart = GetAvgChatDuration(p);
            // The trendline is added to the finished chart, and only in the single-queue view.
            TrendlineHelper.AddDurationTrendline(chart, p.QueueId);
            return chart;
        }

        private MultiSeriesChart GetAvgChatDuration(ReportParams p)
        {
            var formatIntervals = ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);
            //Get all the session data for the specified date range
            List<ChatDurationData> durations = ReportData.Instance.GetChatDurationData(p.QueueIds, p.StartTime, p.EndTime);

            var avgdata = new List<DurationData>();
            foreach (var interval in formatIntervals.Intervals)
            {
                string label = p.ConvertDate(interval.Item1, "O");
                // Keeps sessions with more than one second of connected time whose start falls in
                // the interval, with both bounds inclusive. A session's duration is its wait time
                // plus its connected time, and a missing wait time counts as zero.
                var data = durations
                    .Where(s => s.ConnectedTime.HasValue && s.ConnectedTime.Value.TotalSeconds > 1 &&
                                s.SessionStartTime >= interval.Item1 && s.SessionStartTime <= interval.Item2)
                    .Select(s => s.WaitTime.GetValueOrDefault() + s.ConnectedTime.GetValueOrDefault())
                    .Where(ts => ts != TimeSpan.Zero).ToList();

                // An interval with no qualifying sessions keeps this zero duration and is still
                // added, so every interval gets a label and a point.
                var durAvg = new TimeSpan();
                // Example: durations of 90 s and 150 s average to 120 s. The mean is taken over
                // ticks as a double, and the cast truncates it to whole ticks.
                if (data.Any())
                {
                    //durAvg is the average of all the ticks. The new TimeSpan is needed to convert the double back into a TimeSpan
                    durAvg = new TimeSpan((long)data.Average(w => w.Ticks));
                }

                avgdata.Add(new DurationData(label, durAvg, interval.Item1, interval.Item2));
            }

            //Get the required metadata (x/y axis labels, title) to graph the list of tuples
            string fusionchartTitle = $"Average Chat Duration between {p.StartTimeFormatted} and {p.EndTimeFormatted}";
            var queueIdStr = p.QueueIds.ConcatQueueIds();
            // Point values are total seconds written with the invariant culture, so fractions
            // always use a period. Each point links to a drill-down for the same queue ids and
            // interval.
            var datalist = new Dictionary<string, List<Tuple<string, string>>>
            {
                ["Average Chat Duration"] = avgdata.Select(dd => new Tuple<string, string>(
                            dd.AvgDuration.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            this.DrilldownLink(queueIdStr, dd.StartTime, dd.EndTime))).ToList()
            };

            var chart = new MultiSeriesChart(ChartInfo.TimeScaled(fusionchartTitle), avgdata.Select(dd => dd.Label), datalist);
            chart.LabelHeader = "Date " + p.Offset.DisplayName;
            return chart;
        }

        public GridResult DrillDown(string parameters)
        {
            return DrillDownHelpers.Durations(parameters);
        }
    }

    /// <summary>
    /// Immutable per-interval result that pairs the axis label with the averaged duration and with
    /// the interval bounds used for the drill-down link.
    /// </summary>
    internal class DurationData
    {
        public string Label { get; private set; }
        public TimeSpan AvgDuration { get; private set; }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }

        public DurationData(string label, TimeSpan avgDuration, DateTime startTime, DateTime endTime)
        {
            Label = label;
            AvgDuration = avgDuration;
            StartTime = startTime;
            EndTime = endTime;
        }
    }
}
