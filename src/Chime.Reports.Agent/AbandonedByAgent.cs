/*
 * Builds a column chart of declined or ignored chat counts per agent for the chosen queues and
 * time window, and lists the matching sessions when a bar is drilled into. Global and Queue both
 * go through the same builder, so the two views differ only in the queue ids carried by the
 * parameters. Each bar's drilldown link holds the queue ids, the time range and the agent's full
 * name. DrillDown reads these back, reloads declined session details for those queues and keeps
 * only the rows for that agent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using log4net;

namespace Chime.Reports.Agent
{
	public class AbandonedByAgent : IQueueReport, IGlobalReport, IDrillDownReport
	{
		public bool StartOnly => false;

		public string Title => "Declined/Ignored per Agent";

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
			var caption = Title + " between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;

			// Labels and values are both taken from declinedCounts in the same order, so label i
			// always lines up with bar i.
			var agentsLabel = declinedCounts.Select(kv => kv.AgentFullName);
			var countParams = p.QueueIds.ConcatQueueIds();
			var counts = new Dictionary<string, List<Tuple<string, string>>>
			{
				{ "Ignored/Declined Chats",
					declinedCounts.Select(kvs =>
					Tuple.Create(
						kvs.Count.ToString(CultureInfo.InvariantCulture),
						this.DrilldownLink(countParams, p.StartTime, p.EndTime, kvs.AgentFullName)
					)).ToList() }
			};

			var chart = new MultiSeriesChart(ChartInfo.IntData(caption), agentsLabel, counts);
			chart.LeaveLabelsAlone = true;
			chart.LabelHeader = "Agent";
			return chart;
		}

		public GridResult DrillDown(string parameters)
		{
			var args = new DrillDownArgs2(parameters);
			// Queue ids come back from the link as strings; an id that isn't numeric makes
			// Convert.ToInt32 throw.
			var queueIds = args.QueueIds.Select(s => System.Convert.ToInt32(s)).ToList();


			var declinedConvos = DashboardData.Instance.GetQueueSessionDetailsDeclined(queueIds, args.StartTime, args.EndTime);

			// FilterParam is the agent full name written into the bar's link, matched here against
			// each session's expert; sorting by id keeps the grid order stable.
			declinedConvos = declinedConvos.Where(se => se.expert == args.FilterParam).OrderBy(i => i.id).ToList();

			var result = declinedConvos.BasicDetailsGrid(includeDisposition: false);
			// The number of queue ids is passed so the helper can decide whether to add a queue
			// name column.
			DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, declinedConvos, result);

			return result;
		}
	}
}
