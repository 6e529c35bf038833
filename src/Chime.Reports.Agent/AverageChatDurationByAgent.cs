/*
 * Produces a single-series column chart of each agent's mean chat connected time over the report
 * range, for one queue or globally, with each column drilling down to that agent's sessions.
 * Global and Queue share one builder, and only Queue adds a duration trendline for p.QueueId.
 */
namespace Chime.Reports.Agent
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using DataLayer;
    using DataLayer.DTOs.Report;
    using FusionCharts;
    using ReportUtilities;
    using Utils;

    public class AverageChatDurationByAgent : IQueueReport, IGlobalReport, IDrillDownReport
    {
        public bool StartOnly => false;
        public string Title => "Average Chat Duration by Agent";
        public string ChartType => "scrollcolumn2d";
        public ReportUtilities.ReportCategory Category => ReportUtilities.ReportCategory.Activity;

        public ChartBase Global(ReportParams p)
        {
            return GetAverageChatDurationByAgent(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            var chart = GetAverageChatDurationByAgent(p);
            TrendlineHelper.AddDurationTrendline(chart, p.QueueId);

            return chart;
        }

        private MultiSeriesChart GetAverageChatDurationByAgent(ReportParams p)
        {
            var agentChatDurationData = ReportData.Instance.GetByAgentChatDurationData(p.QueueIds, p.StartTime, p.EndTime);
            // Agents are told apart by full name, so two agents who share a name are averaged
            // together.
            var agents = agentChatDurationData.Select(ct => ct.AgentFullName).Distinct();

            var averageDurationByAgent = new Dictionary<string, TimeSpan>();
            foreach (var name in agents)
            {
                // A missing connected time counts as zero and lowers that agent's average.
                var agentDuration =
                            ReportTimeUtilities.AverageTimeSpan(
                                agentChatDurationData.Where(ts => ts.AgentFullName == name)
                                    .Select(times => times.ConnectedTime.GetValueOrDefault()).ToList());
                averageDurationByAgent.Add(name, agentDuration);
            }

            var queueIdStr = p.QueueIds.ConcatQueueIds();
            var title = "Average Chat Duration by Agent between " + p.StartTimeFormatted + " and " +
                                           p.EndTimeFormatted;
            // Values are total seconds, possibly fractional, written with the invariant culture so
            // the decimal separator is a dot.
            var dictionary = new Dictionary<string, List<System.Tuple<string, string>>>
            {
                ["Chat Duration"] = averageDurationByAgent
                    .Select(
                        kv => new System.Tuple<string, string>(
                            kv.Value.TotalSeconds.ToString(CultureInfo.InvariantCulture),
                            this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, kv.Key))).ToList()
            };
            // Labels and the series both enumerate averageDurationByAgent, so they stay in the
            // same order.
            return new MultiSeriesChart(ChartInfo.TimeScaled(title),
                    averageDurationByAgent.Select(kv => kv.Key.ToString(CultureInfo.InvariantCulture)), dictionary)
            { LeaveLabelsAlone = true, LabelHeader = "Agent" };
        }

        public GridResult DrillDown(string parameters)
        {
            // No acceptance filter is passed here, unlike in the other agent reports.
            return DrillDownHelpers.ByAgentSessions(parameters);
        }
    }
}
