/*
 * Builds a grid report of chat queue activity split into one-hour intervals from the report's
 * start to its end. Queue fetches the sessions, the queue's agents and their presence history
 * once, then computes each interval's row by filtering those lists. The row holds counts, ASA
 * figures, and per-agent availability, concurrency and wait-time text built by string
 * concatenation. FormatTimespan renders the durations shown in the ASA columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.Enums;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Report;

namespace Chime.Reports.Performance
{
    using Agent = DataLayer.DTOs.Dashboard.Agent;
	/// <summary>
	/// Report implementation whose four properties return fixed metadata, while Queue does the data
	/// gathering and row building.
	/// </summary>
	public class ChatPerformanceByInterval : IQueueReport
	{
		public string Title
		{
			get
			{
				return "Chat Performance By Interval (Beta)";
			}
		}

		public string ChartType
		{
			get
			{
				return "extjsgrid";
			}
		}

		public bool StartOnly
		{
			get
			{
				return false;
			}
		}

		public ReportCategory Category
		{
			get
			{
				return ReportCategory.Performance;
			}
		}

		/// <summary>
		/// Returns a grid with one ChatPerformanceByIntervalData row per interval and the column
		/// set defined below.
		/// </summary>
		public ChartBase Queue(ReportParams p)
		{
			List<Tuple<DateTime, DateTime>> intervals = ReportTimeUtilities.GetIntervals(TimeFrames.OneHour, p.StartTime, p.EndTime, p.Offset);
			// Falls back to a 60-second target when the queue has no target ASA value.
			int targetAsa = DataLayer.ReportData.Instance.GetTargetASA(p.QueueId).GetValueOrDefault(60);
			// Sessions are fetched from two hours before the start, so chats begun before the
			// report window can still count as ongoing or as ended within an early interval.
			List<QueueSessionDetails> allChats = DashboardData.Instance.GetQueueSessionDetails(p.QueueIds, p.StartTime.AddHours(-2.0), p.EndTime, SessionStateFilter.Any);
			Dictionary<int, Agent> agentsInQueue = DataLayer.DashboardData.Instance.GetAgentsInQueue(p.QueueId);
			Dictionary<int, List<ExpertQueueAvailabilityRecord>> presenceHistory = DataLayer.DashboardData.Instance.PresenceHistoryForAgents(p.QueueId, agentsInQueue, p.StartTime.AddHours(-2.0), p.EndTime);
			// CSV output puts the offset's display name in the time header, for example "Time (" +
			// name + ")".
			string friendlyName = p.IsCsv ? ("Time (" + p.Offset.DisplayName + ")") : "Time";
			// The second argument of each label matches the row property assigned below, and the
			// order of the adds sets the column order.
			var labels = new List<GridLabel>();
			labels.Add(new GridLabel(friendlyName, "Interval"));
			labels.Add(new GridLabel("Incoming chats", "IncomingChats"));
			labels.Add(new GridLabel("Ongoing Chats", "OngoingChats"));
			labels.Add(new GridLabel("Completed Chats", "CompletedChats"));
			labels.Add(new GridLabel("Disconnected Chats", "DisconnectedChats"));
			labels.Add(new GridLabel("Dropped Chats", "DroppedChats"));
			labels.Add(new GridLabel("Rolled Over Chats", "RolledOverChats"));
			labels.Add(new GridLabel($"Chats Answered Within ASA ({targetAsa} sec)", "WithinAsaChats"));
			labels.Add(new GridLabel("% of Chats Answered Within ASA", "AsaPercentage"));
			labels.Add(new GridLabel("Number of Agents Available", "AvailableAgentCount"));
			labels.Add(new GridLabel("Available Agents", "AvailableAgents"));
			labels.Add(new GridLabel("Number of Agents Unavailable", "UnavailableAgentCount"));
			labels.Add(new GridLabel("Unavailable Agents", "UnavailableAgents"));
			labels.Add(new GridLabel("Number of Agents Not At Max Concurrent", "NotMaxConcurrentCount"));
			labels.Add(new GridLabel("Agents Not At Max Concurrent", "AgentsNotMaxConcurrent"));
			labels.Add(new GridLabel("Agent % of Concurrent Chats For Interval", "AgentConcurrencyPctInterval"));
			labels.Add(new GridLabel("Agent Cumulative % of Concurrent Chats For Day", "AgentConcurrencyPctIntervalDay"));
			labels.Add(new GridLabel("Agent Chats Handled For Interval", "AgentChatsInInterval"));
			labels.Add(new GridLabel("Agent Cumulative Chats for Day", "AgentCumulativeChatCounts"));
			labels.Add(new GridLabel("ASA for Interval", "AsaForInterval"));
			labels.Add(new GridLabel("ASA For Day Thus Far", "AsaCumulativeDay"));
			labels.Add(new GridLabel("Agent ASA For Interval", "AgentAsaForInterval"));
			labels.Add(new GridLabel("Agent ASA For Day", "AgentAsaCumulativeForDay"));
			GridLabel[] columns = labels.ToArray();
			List<ChatPerformanceByIntervalData> rows = new List<ChatPerformanceByIntervalData>();
			foreach (Tuple<DateTime, DateTime> interval in intervals) {
				// Incoming sessions are those started within the interval, with both bounds
				// inclusive.
				List<QueueSessionDetails> sessions = (from s in allChats
					where s.SessionStartTime >= interval.Item1 && s.SessionStartTime <= interval.Item2
					select s).ToList();
				ChatPerformanceByIntervalData row = new ChatPerformanceByIntervalData();
				row.IntervalStart = interval.Item1;
				row.Interval = ReportTimeUtilities.FormatDateTimeWithOffset(interval.Item1, p.Offset, "h:mm tt");
				row.IncomingChats = sessions.Count();
				// Counts only chats that started before the interval and ended after it, so chats
				// started inside the interval are counted as incoming instead.
				row.OngoingChats = allChats.Count(s => s.SessionStartTime < interval.Item1 && s.SessionEndTime > interval.Item2);
				// This and the next three counts use the end time, so a chat is counted in the
				// interval where it ended, split by its final state.
				row.CompletedChats = allChats.Count(s => s.SessionEndTime >= interval.Item1 && s.SessionEndTime <= interval.Item2 && s.SessionState == SessionState.Completed);
				row.DisconnectedChats = allChats.Count(s => s.SessionEndTime >= interval.Item1 && s.SessionEndTime <= interval.Item2 && s.SessionState == SessionState.Quit);
				row.DroppedChats = allChats.Count(s => s.SessionEndTime >= interval.Item1 && s.SessionEndTime <= interval.Item2 && s.SessionState == SessionState.Dropped);
				row.RolledOverChats = allChats.Count(s => s.SessionEndTime >= interval.Item1 && s.SessionEndTime <= interval.Item2 && s.SessionState == SessionState.RolledOver);
				// A chat counts only if it was accepted; an unaccepted chat is excluded even if
				// its wait was short.
				row.WithinAsaChats = sessions.Count(s => s.SessionAcceptedTime.HasValue && s.WaitTime <= TimeSpan.FromSeconds(targetAsa));
				// For example, 8 of 10 incoming chats within target gives "80.0"; an interval with
				// no incoming chats shows "n/a".
				row.AsaPercentage = ((sessions.Count() > 0) ? ((double)row.WithinAsaChats / (double)sessions.Count() * 100.0).ToString("f1") : "n/a");
				// Agent IDs in the queue at the interval's start, which can differ from the
				// current member list in agentsInQueue.
				List<int> agentsInInterval = DataLayer.DashboardData.Instance.AgentsInQueueAt(p.QueueId, interval.Item1);
				// An agent is available if it is in both lists and the first presence record dated
				// before the interval start reads "Available".
				List<int> available = (from a in agentsInQueue.Keys
				where agentsInInterval.Contains(a) && (from h in presenceHistory[a]
					where h.Timestamp < interval.Item1
					select h).FirstOrDefault().PresenceValue() == "Available"
				select a).ToList();
				row.AvailableAgentCount = available.Count;
				row.AvailableAgents = (from a in agentsInQueue
					where available.Contains(a.Key)
					select a.Value.DisplayName).Aggregate(string.Empty, (s, s1) => s + s1 + "; ");
				// Agents in the queue at interval start minus the available ones, so this count
				// can differ from the names listed next, which also require current membership.
				row.UnavailableAgentCount = agentsInInterval.Count - row.AvailableAgentCount;
				row.UnavailableAgents = (from a in agentsInQueue
					where !available.Contains(a.Key) && agentsInInterval.Contains(a.Key)
					select a.Value.DisplayName).Aggregate(string.Empty, (s, s1) => s + s1 + "; ");
				// Per-agent chat intervals for this hour, restricted to available agents, each
				// reduced to the display name, session count, overlapping-session count from
				// CalculateOverlappingSessions, and the remainder.
				List<ConcurrentChatData> intervalAgentData = (from i in DataLayer.ReportData.Instance.GetChatIntervals(p.QueueIds, interval.Item1, interval.Item2)
				where available.Contains(i.Key)
				select new ConcurrentChatData(DataLayer.ExpertData.Instance.GetExpertDisplayName(i.Key), i.Value.Count, ConcurrentChatChartHelpers.CalculateOverlappingSessions(i.Value).Count, i.Value.Count - ConcurrentChatChartHelpers.CalculateOverlappingSessions(i.Value).Count)).ToList();
				// Available agents with no chats get zero entries, matched by display name, so
				// they still appear in the per-agent columns.
				foreach (int agentId in agentsInInterval) {
					if (available.Contains(agentId)) {
						Agent agent = agentsInQueue[agentId];
						if (intervalAgentData.All(a => a.Label != agent.DisplayName)) {
							intervalAgentData.Add(new ConcurrentChatData(agent.DisplayName, 0, 0, 0));
						}
					}
				}
				intervalAgentData = (from i in intervalAgentData
				orderby i.Label
				select i).ToList();
				// An agent counts here when it had no chats, or when its concurrent count is below
				// its total; for example 3 of 4 counts, 4 of 4 does not.
				row.NotMaxConcurrentCount = intervalAgentData.Count(i => i.ConcurrentChats < i.TotalChats || i.TotalChats == 0);
				row.AgentsNotMaxConcurrent = (from i in intervalAgentData
				where i.ConcurrentChats < i.TotalChats || i.TotalChats == 0
				select i).Aggregate(string.Empty, (s, chatData) => s + chatData.Label + "; ");
				// One "Name: pct%" line per agent, for example 3 concurrent of 4 total gives
				// "75.0%", with 0.0% for agents without chats.
				row.AgentConcurrencyPctInterval = intervalAgentData.Aggregate(string.Empty, (s, chatData) => s + string.Format("{0}: {1:f1}%\r\n", chatData.Label, (chatData.TotalChats > 0) ? ((double)chatData.ConcurrentChats / (double)chatData.TotalChats * 100.0) : 0.0));
				row.AgentChatsInInterval = intervalAgentData.Aggregate(string.Empty, (s, chatData) => s + $"{chatData.Label}: {chatData.TotalChats}\r\n");
				// Cumulative figures run from the report start to this interval's end and include
				// every agent with chats, not just available ones.
				List<ConcurrentChatData> agentData = (from i in DataLayer.ReportData.Instance.GetChatIntervals(p.QueueIds, p.StartTime, interval.Item2)
				select new ConcurrentChatData(DataLayer.ExpertData.Instance.GetExpertDisplayName(i.Key), i.Value.Count, ConcurrentChatChartHelpers.CalculateOverlappingSessions(i.Value).Count, i.Value.Count - ConcurrentChatChartHelpers.CalculateOverlappingSessions(i.Value).Count)).ToList();
				// Every agent in the queue at interval start is padded in with zeros, whatever its
				// presence.
				foreach (int agentId in agentsInInterval) {
					Agent agent = agentsInQueue[agentId];
					if (agentData.All(a => a.Label != agent.DisplayName)) {
						agentData.Add(new ConcurrentChatData(agent.DisplayName, 0, 0, 0));
					}
				}
				agentData = (from i in agentData
				orderby i.Label
				select i).ToList();
				row.AgentConcurrencyPctIntervalDay = agentData.Aggregate(string.Empty, (s, chatData) => s + string.Format("{0}: {1:f1}%\r\n", chatData.Label, (chatData.TotalChats > 0) ? ((double)chatData.ConcurrentChats / (double)chatData.TotalChats * 100.0) : 0.0));
				row.AgentCumulativeChatCounts = agentData.Aggregate(string.Empty, (s, chatData) => s + $"{chatData.Label}: {chatData.TotalChats}\r\n");
				// Averages the wait over all incoming chats in the interval, answered or not, and
				// shows "0 sec" when there are none.
				row.AsaForInterval = FormatTimespan(sessions.Count() > 0 ? TimeSpan.FromSeconds(sessions.Average(s => s.WaitTime.TotalSeconds)) : TimeSpan.Zero);
				// Day-to-date sessions start at the report start, so the two-hour lookback
				// sessions are excluded here.
				List<QueueSessionDetails> sessionsForDay = allChats.Where(s => s.SessionStartTime >= p.StartTime && s.SessionStartTime <= interval.Item2).ToList();
				row.AsaCumulativeDay = FormatTimespan(sessionsForDay.Count > 0 ? TimeSpan.FromSeconds(sessionsForDay.Average(s => s.WaitTime.TotalSeconds)) : TimeSpan.Zero);
				// Keyed by display name, so two agents sharing a name end up as one entry holding
				// the later agent's average.
				Dictionary<string, TimeSpan> avgs = new Dictionary<string, TimeSpan>();
				foreach (int agentId in agentsInInterval) {
					Agent agent = agentsInQueue[agentId];
					List<QueueSessionDetails> agentSessions = (from s in sessions
						where s.ExpertID == agentId
						select s).ToList();
					avgs[agent.DisplayName] = TimeSpan.FromSeconds(agentSessions.Count > 0 ? agentSessions.Average(s => s.WaitTime.TotalSeconds) : 0.0);
				}
				// Lines are ordered by agent name, one "Name: time" per line.
				row.AgentAsaForInterval = avgs.OrderBy(kv => kv.Key).Aggregate(string.Empty, (s, pair) => s + pair.Key + ": " + FormatTimespan(pair.Value) + "\r\n");
				avgs = new Dictionary<string, TimeSpan>();
				// Same averaging as above but over the day-to-date sessions of each agent present
				// at interval start.
				foreach (int agentId in agentsInInterval) {
					Agent agent = agentsInQueue[agentId];
					List<QueueSessionDetails> agentSessionsForDay = (from s in sessionsForDay
						where s.ExpertID == agentId
						select s).ToList();
					avgs[agent.DisplayName] = TimeSpan.FromSeconds(agentSessionsForDay.Count > 0 ? agentSessionsForDay.Average(s => s.WaitTime.TotalSeconds) : 0.0);
				}
				row.AgentAsaCumulativeForDay = avgs.OrderBy(kv => kv.Key).Aggregate(string.Empty, (s, pair) => s + pair.Key + ": " + FormatTimespan(pair.Value) + "\r\n");
				rows.Add(row);
			}
			return GridHelpers.CustomGrid(rows, columns);
		}

		/// <summary>
		/// Formats a duration from its Minutes and Seconds components: 45 s gives "45 sec", 120 s
		/// gives "2 min", 125 s gives "2 min 5 sec".
		/// </summary>
		private static string FormatTimespan(TimeSpan t)
		{
			// Zero gets its own text because the Seconds-based branch below would also give "0
			// sec" only for spans shorter than a minute.
			if (t == TimeSpan.Zero) {
				return "0 sec";
			}
			if (t.TotalMinutes < 1.0) {
				return $"{t.Seconds} sec";
			}
			if (t.Seconds == 0) {
				return $"{t.Minutes} min";
			}
			return $"{t.Minutes} min {t.Seconds} sec";
		}
	}
}
