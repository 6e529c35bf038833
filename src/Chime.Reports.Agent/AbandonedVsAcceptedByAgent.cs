/*
 * Charts accepted chats against declined or ignored chats per agent as two series, and serves
 * drilldowns for bars in either series. Declined and connected counts are merged into a dictionary
 * keyed by agent full name. Repeated rows for one agent are summed, and an agent found in only one
 * result gets 0 in the other series. Links for accepted bars add a trailing "!" to the agent name.
 * DrillDown uses that marker to send accepted requests to the shared per-agent sessions helper,
 * and handles declined ones by reloading declined sessions filtered by agent name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using log4net;

namespace Chime.Reports.Agent
{
	public class AbandonedVsAcceptedByAgent : IQueueReport, IGlobalReport, IDrillDownReport
	{
		public bool StartOnly => false;

		public string Title => "Accepted vs Declined/Ignored per Agent";

		public string ChartType => "scrollcolumn2d";

		public ReportCategory Category => ReportCategory.Agent;

		public ChartBase Global(ReportParams p)
		{
			return GetAbandonedByAgent(p);
		}

		public ChartBase Queue(ReportParams p)
		{
			return GetAbandonedByAgent(p);
		}

		private MultiSeriesChart GetAbandonedByAgent(ReportParams p)
		{
			var declinedCounts = ReportData.Instance.GetAgentAbandonedCounts(p.QueueIds, p.StartTime, p.EndTime);
			var acceptedCounts = ReportData.Instance.GetAgentConnectedCounts(p.QueueIds, p.StartTime, p.EndTime);
			var converted = new Dictionary<string, AcceptedVsDeclinedCount>();
			// Example: declined [(Ann,3)] and accepted [(Ann,5),(Bob,2)] give Ann {Accepted 5,
			// Declined 3} and Bob {Accepted 2, Declined 0}.
			foreach (var item in declinedCounts)
			{
				if (!converted.ContainsKey(item.AgentFullName))
				{
					converted.Add(item.AgentFullName, new AcceptedVsDeclinedCount());
				}
				converted[item.AgentFullName].Declined += item.Count;
			}
			foreach (var item in acceptedCounts)
			{
				if (!converted.ContainsKey(item.AgentFullName))
				{
					converted.Add(item.AgentFullName, new AcceptedVsDeclinedCount());
				}
				converted[item.AgentFullName].Accepted += item.Count;
			}
			var caption = Title + " between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;

			var countParams = p.QueueIds.ConcatQueueIds();
			var agentsLabel = new List<string>();
			var counts = new Dictionary<string, List<Tuple<string, string>>>
			{
				{ "Accepted Chats", new List<Tuple<string, string>>() },
				{ "Ignored/Declined Chats", new List<Tuple<string, string>>() }
			};
			// Labels and both series are filled in one pass over the merged totals, so entry i in
			// each list refers to the same agent.
			foreach (var item in converted)
			{
				agentsLabel.Add(item.Key);
				// The accepted bar's link carries the "!"-marked name, so DrillDown can tell which
				// series was clicked.
				counts["Accepted Chats"].Add(Tuple.Create(item.Value.Accepted.ToString(CultureInfo.InvariantCulture), this.DrilldownLink(countParams, p.StartTime, p.EndTime, AgentAccepted(item.Key))));
				counts["Ignored/Declined Chats"].Add(Tuple.Create(item.Value.Declined.ToString(CultureInfo.InvariantCulture), this.DrilldownLink(countParams, p.StartTime, p.EndTime, AgentDeclined(item.Key))));
			}

			var chart = new MultiSeriesChart(ChartInfo.IntData(caption), agentsLabel, counts);
			chart.LeaveLabelsAlone = true;
			chart.LabelHeader = "Agent";
			return chart;
		}

		/// <summary>
		/// Running totals for one agent; both start at 0 and are only ever added to.
		/// </summary>
		private class AcceptedVsDeclinedCount
		{
			public int Accepted { get; set; }
			public int Declined { get; set; }
		}

		/// <summary>
		/// AgentAccepted, AgentDeclined and DidAgentAccept must agree on the marker: only accepted
		/// links end in "!".
		/// </summary>
		private static string AgentAccepted(string agentName)
		{
			return agentName + "!";
		}
		private static string AgentDeclined(string agentName)
		{
			return agentName;
		}
		private static bool DidAgentAccept(string id)
		{
			return id.EndsWith("!");
		}

		public GridResult DrillDown(string parameters)
		{
			var args = new DrillDownArgs2(parameters);
			var queueIds = args.QueueIds.Select(s => System.Convert.ToInt32(s)).ToList();

			// An accepted drilldown skips the declined query completely.
			if (DidAgentAccept(args.FilterParam))
			{
				// The trailing "!" is trimmed from the raw parameter string before it is handed to
				// the helper along with the Accepted filter.
				return DrillDownHelpers.ByAgentSessions(parameters.TrimEnd('!'), AgentAcceptanceFilter.Accepted);
			}

			var declinedConvos = DashboardData.Instance.GetQueueSessionDetailsDeclined(queueIds, args.StartTime, args.EndTime);

			// For declined links FilterParam is the plain agent name, compared directly with each
			// session's expert.
			declinedConvos = declinedConvos.Where(se => se.expert == args.FilterParam).OrderBy(i => i.id).ToList();

			var result = declinedConvos.BasicDetailsGrid(includeDisposition: false);
			DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, declinedConvos, result);

			return result;
		}


		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
	}
}
