/*
 * Shows, for each queue, what share of its chats overlapped another chat of the same agent, as
 * stacked percentage columns. Intervals arrive grouped by queue and then by agent, and overlap is
 * measured within each agent's list only. The counts are collected per queue, sorted by label and
 * handed to the series formatter. This report has no drill-down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;

// ReSharper disable once CheckNamespace
namespace Chime.Reports.Global
{
    public class ConcurrentChatsByQueue : IGlobalReport
    {
        public bool StartOnly => false;

        public string Title => "Concurrent Chat Percentage by Queue";

        public string ChartType => "scrollstackedcolumn2d";

        public ChartBase Global(ReportParams p)
        {
            var sessions = ReportData.Instance.GetChatIntervalsByQueue(p.QueueIds, p.StartTime, p.EndTime);
            var concurrentChatData = new List<ConcurrentChatData>();
            foreach (var key in sessions.Keys)
            {
                var queueData = sessions[key];
                var total = queueData.Values.SelectMany(kv => kv).Count();
                var numConcurrentChats = 0;
                var numNonConcurrentChats = 0;
                foreach (var agent in queueData.Keys)
                {
                    var interval = queueData[agent];
                    // The helper's set size is taken as this agent's concurrent count and the rest
                    // of the agent's intervals as non-concurrent; for example, a set of 2 from 5
                    // intervals adds 2 and 3.
                    var set = ConcurrentChatChartHelpers.CalculateOverlappingSessions(interval);
                    numConcurrentChats += set.Count;
                    numNonConcurrentChats += interval.Count - set.Count;
                }
                concurrentChatData.Add(new ConcurrentChatData(key, total, numConcurrentChats, numNonConcurrentChats));
            }
            // Sorting by label keeps the column labels and the formatted series in the same order.
            concurrentChatData = concurrentChatData.OrderBy(ci => ci.Label).ToList();
            Dictionary<string, List<string>> graphData;

            var desc = $"{Title} between {p.StartTimeFormatted} and {p.EndTimeFormatted}";
            graphData = ConcurrentChatChartHelpers.FormatConcurrentChatChartSeries(concurrentChatData);

            var chart =
                new MultiSeriesChart(ChartInfo.PercentageData(desc), concurrentChatData.Select(kv => kv.Label),
                    graphData)
                {
                    LeaveLabelsAlone = true,
                    LabelHeader = "Queue"
                };
            return chart;
        }
    }
}
