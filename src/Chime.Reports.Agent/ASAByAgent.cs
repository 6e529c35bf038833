/*
 * Builds a 3D column chart of the average speed to answer for each agent over a time range, for
 * one or more queues. GetAsaByAgent loads wait-time rows and groups them by agent full name. It
 * averages each group and emits one bar per agent in seconds, each linked to a drill-down. Queue
 * adds an ASA trendline on top, and DrillDown turns a clicked bar's parameters into a sessions
 * grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using GridResult = Chime.FusionCharts.GridResult;

namespace Chime.Reports.Agent
{
    public class ASAByAgent : IQueueReport, IGlobalReport, IDrillDownReport
    {
        public bool StartOnly
        {
            get { return false; }
        }

        public string Title
        {
            get { return "ASA by Agent"; }
        }

        public string ChartType
        {
            get { return "column3d"; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Agent; }
        }

        public ChartBase Global(ReportParams p)
        {
            return GetAsaByAgent(p);
        }

        /// <summary>
        /// Unlike Global, this draws a trendline for the single p.QueueId, even though the data
        /// itself is queried by p.QueueIds.
        /// </summary>
        public ChartBase Queue(ReportParams p)
        {
            var chart = GetAsaByAgent(p);
            TrendlineHelper.AddASATrendline(chart, p.QueueId);
            return chart;
        }

        private Chart GetAsaByAgent(ReportParams p)
        {
            var times = ReportData.Instance.GetByAgentASA(p.QueueIds, p.StartTime, p.EndTime);
            var agents = times.Select(ct => ct.AgentFullName).Distinct();

            var spans = new Dictionary<string, TimeSpan>();
            foreach (var name in agents)
            {
                // A null wait time counts as zero, so it lowers the agent's average instead of
                // being skipped; e.g. waits of 30s, null and 60s average to 30s.
                var waitTimes = times.Where(ts => ts.AgentFullName == name).Select(t => t.WaitTime.GetValueOrDefault()).ToList();
                var avg = waitTimes.AverageTimeSpan();
                spans.Add(name, avg);
            }

            var queueIdStr = p.QueueIds.ConcatQueueIds();
            // Values are written as invariant-culture seconds, so 1 min 30.5 s becomes "90.5" with
            // a dot whatever the server locale.
            var chart = new Chart(
                ChartInfo.TimeScaled("Average Speed to Answer by Agent between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted),
                spans.Select(kv => new ChartData(kv.Key, kv.Value.TotalSeconds.ToString(CultureInfo.InvariantCulture), this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, kv.Key))).ToArray());
            chart.LeaveLabelsAlone = true;
            if (p.IsCsv)
            {
                chart.CsvHeadings.Add("Agent");
                chart.CsvHeadings.Add("Average Speed to Answer (seconds)");
            }
            return chart;
        }

        public GridResult DrillDown(string parameters)
        {
            return DrillDownHelpers.ByAgentSessions(parameters);
        }
    }
}
