/*
 * Builds a grid with one row per five-minute interval, showing each agent's presence and how many
 * were Available, over up to a day that ends no later than now. Queue loads membership and
 * presence history once. It then walks the intervals, recording a presence for each agent in the
 * queue at that moment, and pairs the rows with column labels from Labels. Rows reach the grid
 * through AgentPresenceTemp, either by field name via GetValue or as JSON via
 * AgentPresenceTempSerializer. Both name agent columns as Agent followed by an id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs.Dashboard;
using Newtonsoft.Json;

namespace Chime.Reports.Agent
{
	public class AgentAvailabilityGrid : IQueueReport
	{
		private const string CsvDateFormat = "yyyy MMM dd HH:mm";
		private const string ChartDateFormat = "HH:mm";
		private readonly IAgentAvailabilityData _data;

		public AgentAvailabilityGrid() : this(null) { }

		internal AgentAvailabilityGrid(IAgentAvailabilityData data)
		{
			_data = data ?? DashboardData.Instance;
		}

		public bool StartOnly { get { return true; } }
		public string Title { get { return "Agent Availability For Date"; } }
		public string ChartType { get { return "extjsgrid"; } }
		public ReportCategory Category { get { return ReportCategory.Agent; } }

		public ChartBase Queue(ReportParams p)
		{
			return Queue(p.QueueId, p.StartTime, p.EndTime, p.Offset, p.IsCsv);
		}

		/// <summary>
		/// forceEndtime keeps the given end, as DrillDown in AgentAvailability needs for its
		/// 15-minute windows; otherwise the window runs one day from the start.
		/// </summary>
		public ChartBase Queue(int queueId, DateTime startTime, DateTime endTime, TimeZoneInfo offset, bool isCsv = false, bool forceEndtime = false)
		{
			endTime = GetEndTime(startTime, endTime, forceEndtime);

			var intervals = ReportTimeUtilities.GetIntervals(TimeFrames.FiveMinutely, startTime, endTime, offset);
			var agentsInQueue = _data.GetAgentsInQueue(queueId);
			// History reaches back one day, so presences set before the start can still be found.
			var presenceHistory = _data.PresenceHistoryForAgents(queueId, agentsInQueue, startTime.AddDays(-1), endTime);
			var agentPresenceTemp = new List<AgentPresenceTemp>();
			// Collects every agent seen in the queue at any interval, so only those agents get
			// grid columns.
			var actualAgents = new HashSet<DataLayer.DTOs.Dashboard.Agent>();

			foreach (var interval in intervals)
			{
				// startTime is reused for the current interval start; its original value is not
				// needed after the history fetch.
				startTime = interval.Item1;

				var agentsInQueueAtTime = _data.AgentsInQueueAt(queueId, startTime);

				var presences = new Dictionary<int, string>();

				foreach (var agent in agentsInQueue.Keys.Where(agentsInQueueAtTime.Contains))
				{
					actualAgents.Add(agentsInQueue[agent]);
					// Takes the first history entry earlier than the interval start. Agents not in
					// the queue at this time get no entry, which GetValue turns into an empty
					// cell.
					presences[agent] = presenceHistory[agent].FirstOrDefault(p => p.Timestamp < startTime).PresenceValue();
				}

				var sFormat = GetFormat(isCsv);
				var start = ReportTimeUtilities.FormatDateTimeWithOffset(interval.Item1, offset, sFormat);

				// TotalOnline counts only Available entries among agents in the queue at this
				// interval.
				agentPresenceTemp.Add(new AgentPresenceTemp
				{
					Start = interval.Item1,
					StartDate = start,
					Presences = presences,
					TotalOnline = presences.Count(p => p.Value == "Available")
				});
			}

			var labels = Labels.GetLabels(isCsv, offset, agentsInQueue.Values.Where(a => actualAgents.Contains(a)));

			return GridHelpers.CustomGrid(agentPresenceTemp, labels.ToArray());
		}

		private static string GetFormat(bool isCsv)
		{
			return isCsv ? CsvDateFormat : ChartDateFormat;
		}

		internal static DateTime GetEndTime(DateTime startTime, DateTime endTime, bool forceEndtime)
		{
			// createReportParams will correctly pull the length of data
			// for related reports requesting data on an interval
			// for nonrelated reports, Step 4 Data is pulled
			// this fix specifically for nonrelated reports

			if (!forceEndtime) endTime = startTime.AddDays(1);
			// Example: with now at 10:30 UTC and a start of today 00:00, the one-day end of
			// tomorrow 00:00 is cut back to 10:30, so no interval lies in the future.
			if (endTime > DateTime.UtcNow) endTime = DateTime.UtcNow;

			return endTime;
		}

		internal static class Labels
		{
			private const string TotalOnlineDisplay = "Total Online";

			internal static string StartTimeDisplay(bool isCsv, TimeZoneInfo offset)
			{
				return isCsv ? "Start Time " + offset.DisplayName : "Start Time";
			}

			private static GridLabel StartTime(bool isCsv, TimeZoneInfo offset)
			{
				// In CSV output the header adds the time zone's display name.
				return new GridLabel(StartTimeDisplay(isCsv, offset), AgentPresenceTemp.Fields.StartDate, "border-right: 1px solid #ddd;", true);
			}

			private static GridLabel TotalOnline
			{
				get { return new GridLabel(TotalOnlineDisplay, AgentPresenceTemp.Fields.TotalOnline, "font-weight: bold;", true); }
			}

			private static GridLabel Agent(DataLayer.DTOs.Dashboard.Agent agent)
			{
				// The field key is Agent plus ExpertId, and it must match the Agent-plus-key names
				// used by GetValue and the serializer for the column to fill.
				return new GridLabel(agent.DisplayName, AgentPresenceTemp.Fields.Agent + agent.ExpertId);
			}

			public static List<GridLabel> GetLabels(bool isCsv, TimeZoneInfo offset, IEnumerable<DataLayer.DTOs.Dashboard.Agent> agents)
			{
				// Start Time and Total Online always come first, followed by the agents in the
				// order given.
				var labels = new List<GridLabel> { StartTime(isCsv, offset), TotalOnline };

				foreach (var agent in agents)
				{
					labels.Add(Agent(agent));
				}

				return labels;
			}
		}

		[JsonConverter(typeof(AgentPresenceTempSerializer))]
		public class AgentPresenceTemp : IWeirdReportKludge
		{
			public string StartDate { get; set; }
			public DateTime Start { get; set; }
			public int TotalOnline { get; set; }
			public Dictionary<int, string> Presences { get; set; }

			public object GetValue(string field)
			{
				field = field ?? string.Empty;
				if (field == Fields.StartDate) return StartDate;
				if (field == Fields.TotalOnline) return TotalOnline;
				int agentId;
				// Example: field Agent42 becomes 42 and returns agent 42's presence if one was
				// recorded. A null or unknown field, or an agent with no entry, gives an empty
				// string.
				if (int.TryParse(field.Replace(Fields.Agent, ""), out agentId) && Presences.ContainsKey(agentId))
					return Presences[agentId];

				return string.Empty;
			}

			public static class Fields
			{
				public const string StartDate = "StartDate";
				public const string TotalOnline = "TotalOnline";
				public const string Agent = "Agent";
			}
		}

		public class AgentPresenceTempSerializer : JsonConverter
		{
			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				var agentProperties = value as AgentPresenceTemp;

				writer.WriteStartObject();
				writer.WritePropertyName(AgentPresenceTemp.Fields.StartDate);
				serializer.Serialize(writer, agentProperties.StartDate);
				writer.WritePropertyName(AgentPresenceTemp.Fields.TotalOnline);
				serializer.Serialize(writer, agentProperties.TotalOnline);

				// Start is not written. Each presence becomes a property named Agent plus its
				// dictionary key.
				foreach (var agent in agentProperties.Presences)
				{
					writer.WritePropertyName(AgentPresenceTemp.Fields.Agent + agent.Key);
					serializer.Serialize(writer, agent.Value);
				}

				writer.WriteEndObject();
			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
				JsonSerializer serializer)
			{
				// Write-only: rows cannot be read back from JSON.
				throw new NotSupportedException();
			}

			public override bool CanConvert(Type objectType)
			{
				return (typeof(AgentPresenceTemp).IsAssignableFrom(objectType));
			}
		}
	}
}
