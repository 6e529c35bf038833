/*
 * Builds line charts of how many agents were Available at each interval of a day: one series per
 * queue for the global view, or a single series for one queue. Global and Queue both fix the end
 * time with GetEndTime and count agents per interval through CountAvailableAgents. Each count then
 * becomes a value plus a drill-down link covering 15 minutes from that interval's start, and
 * DrillDown opens that window in AgentAvailabilityGrid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs.Dashboard;

namespace Chime.Reports.Agent
{
	public class AgentAvailability : IQueueReport, IGlobalReport, IDrillDownReport
	{
		/// <summary>
		/// Falls back to the shared DashboardData instance when no IDashboardData is passed in.
		/// </summary>
		private readonly IDashboardData _data;

		public AgentAvailability() : this(null) { }

		internal AgentAvailability(IDashboardData data)
		{
			_data = data ?? DashboardData.Instance;
		}

		public bool StartOnly { get { return true; } }
		public string Title { get { return "Available Agents over 24 Hours"; } }
		public string ChartType { get { return "scrollline2d"; } }
		public ReportCategory Category { get { return ReportCategory.Agent; } }

		private static string GetFormat(bool isCsv)
		{
			if (!isCsv) return "t";
			return "yyyy MMM dd HH:mm";
		}

		public ChartBase Global(ReportParams p)
		{
			var endTime = GetEndTime(p.StartTime, p.EndTime);
			// One list of (interval start, count) per queue, in QueueIds order, so index i below
			// pairs each list with its queue.
			var listOfLists = p.QueueIds.Select(qid => CountAvailableAgents(qid, p.StartTime, endTime, p.Offset)).ToList();

			var format = GetFormat(true);
			// Every queue is counted over the same start, end and time zone, so the first queue's
			// interval starts label the x-axis for all series.
			var keys = listOfLists[0].Select(d => p.ConvertDate(d.Item1, format)).ToList();
			var data = new Dictionary<string, List<Tuple<string, string>>>();

			// Series are keyed by queue name; Dictionary.Add throws if two selected queues share a
			// name.
			for (var i = 0; i < p.QueueIds.Count; i++)
				data.Add(_data.GetQueueInfo(p.QueueIds[i]).Name, listOfLists[i].Select(d => MakeDataTuple(p.QueueIds[i], d)).ToList());

			return ConstructChart(MakeTitle(p.StartTime, p.Offset), keys, data, p.Offset);
		}

		public ChartBase Queue(ReportParams p)
		{
			var endTime = GetEndTime(p.StartTime, p.EndTime);
			var update = CountAvailableAgents(p.QueueId, p.StartTime, endTime, p.Offset);

			var format = GetFormat(true);
			var keys = update.Select(d => p.ConvertDate(d.Item1, format)).ToList();
			var data = update.Select(d => MakeDataTuple(p.QueueId, d)).ToList();
			var dataDictionary = new Dictionary<string, List<Tuple<string, string>>> { { "Agents Available", data } };

			return ConstructChart(MakeTitle(p.StartTime, p.Offset), keys, dataDictionary, p.Offset);
		}

		public GridResult DrillDown(string parameters)
		{
			var dd = new DrillDownArgs(parameters);
			var grid = new AgentAvailabilityGrid();
			// Only the first id is used, and forceEndtime true keeps the link's own end, so the
			// grid shows five-minute rows for just that 15-minute window.
			var result = (GridResult)grid.Queue(dd.Ids.FirstOrDefault(), dd.StartTime, dd.EndTime, TimeZoneInfo.Local, false, true);

			return result;
		}

		private static DateTime GetEndTime(DateTime startTime, DateTime endTime)
		{
			// if startTime is today, return endTime
			// if startTime is not today, return the end of that day, this works for -24 or not
			// we need this because outside of the grid version, we do not trim our end times

			if (startTime.Date != DateTime.UtcNow.Date)
				endTime = startTime.AddDays(1);

			// Example: a start three days ago at 06:00 gives an end two days ago at 06:00,
			// whatever end was requested.
			return endTime;
		}

		private Tuple<string, string> MakeDataTuple(int queueId, Tuple<DateTime, int> d)
		{
			// The link always spans 15 minutes from the interval start, whatever interval size
			// GetIntervals chose.
			return new Tuple<string, string>(d.Item2.ToString(), this.DrilldownLink(queueId.ToString(), d.Item1, d.Item1.AddMinutes(15)));
		}

		private static string MakeTitle(DateTime startTime, TimeZoneInfo offset)
		{
			return "Agents Available Over Time for " + ReportTimeUtilities.FormatDateTimeWithOffset(startTime, offset, "d");
		}

		private static ChartBase ConstructChart(string title, List<string> labels, Dictionary<string, List<Tuple<string, string>>> data, TimeZoneInfo offset)
		{
			var chart = new MultiSeriesChart(ChartInfo.IntData(title), labels, data);
			chart.LeaveLabelsAlone = false;
			chart.LabelHeader = "Date " + offset.DisplayName;

			return chart;
		}

		private List<Tuple<DateTime, int>> CountAvailableAgents(int queueId, DateTime startTime, DateTime endTime, TimeZoneInfo timeZoneInfo)
		{
			var intervals = ReportTimeUtilities.GetIntervals(ReportTimeUtilities.GetTimeFrame(startTime, endTime), startTime, endTime, timeZoneInfo);
			var agentsInQueue = _data.GetAgentsInQueue(queueId);
			// History reaches back one day before the start, so an agent whose last change came
			// before the window still has a state at the first interval.
			var presenceHistory = _data.PresenceHistoryForAgents(queueId, agentsInQueue, startTime.AddDays(-1), endTime);
			var results = new List<Tuple<DateTime, int>>();

			foreach (var interval in intervals)
			{
				var localStartTime = interval.Item1;

				var agentsInQueueAtTime = _data.AgentsInQueueAt(queueId, localStartTime);

				// An agent counts only if it is assigned to the queue, was in it at the interval
				// start, and its first history entry earlier than that start reads Available.
				var count = agentsInQueue.Keys.Where(agentsInQueueAtTime.Contains)
					.Count(agent => presenceHistory[agent].FirstOrDefault(p => p.Timestamp < localStartTime).PresenceValue() == "Available");
				results.Add(new Tuple<DateTime, int>(localStartTime, count));
			}

			return results;
		}
	}
}
