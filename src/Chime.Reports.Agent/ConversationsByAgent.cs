/*
 * Charts the number of connected conversations per agent over the report range, one column per
 * agent, built the same way for the global and the queue view. Each column links to that agent's
 * accepted sessions.
 */
namespace Chime.Reports.Agent
{
    using System.Globalization;
    using System.Linq;
    using DataLayer;
    using DataLayer.DTOs.Report;
    using FusionCharts;
    using ReportUtilities;

    public class ConversationsByAgent : IQueueReport, IGlobalReport, IDrillDownReport
    {
        public bool StartOnly => false;
        public string Title => "Conversations by Agent";
        public string ChartType => "column3d";
        public ReportUtilities.ReportCategory Category => ReportUtilities.ReportCategory.Activity;

        public ChartBase Global(ReportParams p)
        {
            return GetConversationsByAgent(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            return GetConversationsByAgent(p);
        }

        private Chart GetConversationsByAgent(ReportParams p)
        {
            var queueIdStr = p.QueueIds.ConcatQueueIds();
            // Each row already holds one agent's count, so it maps straight to one labelled column
            // whose drill-down filter is the agent's full name.
            var localConversationCountByAgent = ReportData.Instance.GetAgentConnectedCounts(p.QueueIds, p.StartTime, p.EndTime);
            var chart = new Chart(
                ChartInfo.IntData("Conversations by Agent between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted),
                localConversationCountByAgent.Select(kv => new ChartData(kv.AgentFullName, kv.Count.ToString(CultureInfo.InvariantCulture),
                            this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, kv.AgentFullName))).ToArray ()) { LeaveLabelsAlone = true };

            // CSV output gets explicit column headings; the chart view gets none.
            if (p.IsCsv)
            {
                chart.CsvHeadings.Add("Agent");
                chart.CsvHeadings.Add("Chat Sessions");
            } 

            return chart;
        }

        public GridResult DrillDown(string parameters)
        {
            return DrillDownHelpers.ByAgentSessions(parameters, AgentAcceptanceFilter.Accepted);
        }
    }
}
