/*
 * Charts three series per agent over the report range: accepted conversations, invited
 * conversations and their sum, the same for the global and the queue view. Each column's
 * drill-down filter is the agent's full name plus a suffix that names the series. DrillDown strips
 * that suffix and turns it into an acceptance filter for the shared session grid.
 */
namespace Chime.Reports.Agent
{
    using System.Collections.Generic;
    using System.Globalization;
    using ReportUtilities;
    using DataLayer;
    using DataLayer.DTOs.Report;
    using FusionCharts;

    public class InvitedConversationsByAgent : IQueueReport, IGlobalReport, IDrillDownReport
    {
        public bool StartOnly => false;
        public string Title => "Invited Conversations by Agent";
        public string ChartType => "mscolumn3d";
        public ReportUtilities.ReportCategory Category => ReportUtilities.ReportCategory.Activity;

        public ChartBase Global(ReportParams p)
        {
            return GetConversationsByAgent(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            return GetConversationsByAgent(p);
        }

        private MultiSeriesChart GetConversationsByAgent(ReportParams p)
        {
            var queueIdStr = p.QueueIds.ConcatQueueIds();
            // These are the same per-agent rows as the plain conversation count, with InvitedCount
            // supplying a second series.
            var conversationCountByAgent = ReportData.Instance.GetAgentConnectedCounts(p.QueueIds, p.StartTime, p.EndTime);
            var title = "Accepted vs Invited Conversations by Agent between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;
            var dictionary = CreateDictionary();
            var agentList = new List<string>();
            // Labels and the three series grow together in one pass, so index N in each refers to
            // the same agent.
            foreach (var item in conversationCountByAgent)
            {
                agentList.Add(item.AgentFullName);
                dictionary["Accepted"].Add(new System.Tuple<string, string>(item.Count.ToString(CultureInfo.InvariantCulture), this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, item.AgentFullName + "-accepted")));
                dictionary["Invited"].Add(new System.Tuple<string, string>(item.InvitedCount.ToString(CultureInfo.InvariantCulture), this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, item.AgentFullName+ "-invited")));
                // Total is derived, so 7 accepted and 3 invited show 10; its link has no suffix,
                // so DrillDown passes a null filter.
                dictionary["Total"].Add(new System.Tuple<string, string>((item.Count + item.InvitedCount).ToString(CultureInfo.InvariantCulture), this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, item.AgentFullName)));
            }
            var chart = new MultiSeriesChart(new ChartInfo(title), agentList, dictionary) {LeaveLabelsAlone = true, LabelHeader = "Agent"};
            
            if (p.IsCsv)
            {
                chart.CsvHeadings.Add("Agent");
                // After "Agent", one heading is added per series key.
                chart.CsvHeadings.AddRange(dictionary.Keys);
            }

            return chart;
        }

        /// <summary>
        /// Each call gets a fresh dictionary, so series lists never carry over between reports.
        /// </summary>
        private static Dictionary<string, List<System.Tuple<string, string>>> CreateDictionary()
        {
            return new Dictionary<string, List<System.Tuple<string, string>>>
            {
                ["Accepted"] = new List<System.Tuple<string, string>>(),
                ["Invited"] = new List<System.Tuple<string, string>>(),
                ["Total"] = new List<System.Tuple<string, string>>()
            };
        }

        public GridResult DrillDown(string parameters)
        {
            AgentAcceptanceFilter? filter = null;
            // The suffix is removed before the call so the helper gets the name alone:
            // "...Name-invited" becomes "...Name" with the Invited filter.
            if (parameters.EndsWith("-accepted"))
            {
                filter = AgentAcceptanceFilter.Accepted;
                parameters = parameters.Substring(0, parameters.Length - "-accepted".Length);
            }
            else if (parameters.EndsWith("-invited"))
            {
                filter = AgentAcceptanceFilter.Invited;
                parameters = parameters.Substring(0, parameters.Length - "-invited".Length);
            }

            // Parameters with neither suffix, as from Total links, go through with a null filter.
            return DrillDownHelpers.ByAgentSessions(parameters, filter);
        }
    }
}
