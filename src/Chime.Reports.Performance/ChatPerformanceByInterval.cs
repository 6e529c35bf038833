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

		public ChartBase Queue(ReportParams p)
		{
			List<Tuple<DateTime, DateTime>> list = ReportTimeUtilities.GetIntervals(TimeFrames.OneHour, p.StartTime, p.EndTime, p.Offset);
			int value = DataLayer.ReportData.Instance.GetTargetASA(p.QueueId).GetValueOrDefault(60);
			List<QueueSessionDetails> allChats = DashboardData.Instance.GetQueueSessionDetails(p.QueueIds, p.StartTime.AddHours(-2.0), p.EndTime, SessionStateFilter.Any);
			Dictionary<int, Agent> agentsInQueue = ((IAgentAvailabilityData)DataLayer.DashboardData.Instance).GetAgentsInQueue(p.QueueId);
			Dictionary<int, List<ExpertQueueAvailabilityRecord>> presenceHistory = ((IAgentAvailabilityData)DataLayer.DashboardData.Instance).PresenceHistoryForAgents(p.QueueId, agentsInQueue, p.StartTime.AddHours(-2.0), p.EndTime);
			string friendlyName = p.IsCsv ? ("Time (" + p.Offset.DisplayName + ")") : "Time";
			var list2 = new List<GridLabel>();
			list2.Add(new GridLabel(friendlyName, "Interval"));
			list2.Add(new GridLabel("Incoming chats", "IncomingChats"));
			list2.Add(new GridLabel("Ongoing Chats", "OngoingChats"));
			list2.Add(new GridLabel("Completed Chats", "CompletedChats"));
			list2.Add(new GridLabel("Disconnected Chats", "DisconnectedChats"));
			list2.Add(new GridLabel("Dropped Chats", "DroppedChats"));
			list2.Add(new GridLabel("Rolled Over Chats", "RolledOverChats"));
			list2.Add(new GridLabel($"Chats Answered Within ASA ({value} sec)", "WithinAsaChats"));
			list2.Add(new GridLabel("% of Chats Answered Within ASA", "AsaPercentage"));
			list2.Add(new GridLabel("Number of Agents Available", "AvailableAgentCount"));
			list2.Add(new GridLabel("Available Agents", "AvailableAgents"));
			list2.Add(new GridLabel("Number of Agents Unavailable", "UnavailableAgentCount"));
			list2.Add(new GridLabel("Unavailable Agents", "UnavailableAgents"));
			list2.Add(new GridLabel("Number of Agents Not At Max Concurrent", "NotMaxConcurrentCount"));
			list2.Add(new GridLabel("Agents Not At Max Concurrent", "AgentsNotMaxConcurrent"));
			list2.Add(new GridLabel("Agent % of Concurrent Chats For Interval", "AgentConcurrencyPctInterval"));
			list2.Add(new GridLabel("Agent Cumulative % of Concurrent Chats For Day", "AgentConcurrencyPctIntervalDay"));
			list2.Add(new GridLabel("Agent Chats Handled For Interval", "AgentChatsInInterval"));
			list2.Add(new GridLabel("Agent Cumulative Chats for Day", "AgentCumulativeChatCounts"));
			list2.Add(new GridLabel("ASA for Interval", "AsaForInterval"));
			list2.Add(new GridLabel("ASA For Day Thus Far", "AsaCumulativeDay"));
			list2.Add(new GridLabel("Agent ASA For Interval", "AgentAsaForInterval"));
			list2.Add(new GridLabel("Agent ASA For Day", "AgentAsaCumulativeForDay"));
			GridLabel[] columns = list2.ToArray();
			List<ChatPerformanceByIntervalData> list3 = new List<ChatPerformanceByIntervalData>();
			foreach (Tuple<DateTime, DateTime> interval in list) {
				List<QueueSessionDetails> sessions = (from s in allChats
					where s.SessionStartTime >= interval.Item1 && s.SessionStartTime <= interval.Item2
					select s).ToList();
				ChatPerformanceByIntervalData dradazoReportData = new ChatPerformanceByIntervalData();
				dradazoReportData.IntervalStart = interval.Item1;
				dradazoReportData.Interval = ReportTimeUtilities.FormatDateTimeWithOffset(interval.Item1, p.Offset, "h:mm tt");
				dradazoReportData.IncomingChats = sessions.Count();
				dradazoReportData.OngoingChats = allChats.Count((QueueSessionDetails s) => s.SessionStartTime < interval.Item1 && s.SessionEndTime > interval.Item2);
				dradazoReportData.CompletedChats = allChats.Count((QueueSessionDetails s) => s.SessionEndTime >= interval.Item1 && s.SessionEndTime <= interval.Item2 && s.SessionState == SessionState.Completed);
				dradazoReportData.DisconnectedChats = allChats.Count((QueueSessionDetails s) => s.SessionEndTime >= interval.Item1 && s.SessionEndTime <= interval.Item2 && s.SessionState == SessionState.Quit);
				dradazoReportData.DroppedChats = allChats.Count((QueueSessionDetails s) => s.SessionEndTime >= interval.Item1 && s.SessionEndTime <= interval.Item2 && s.SessionState == SessionState.Dropped);
				dradazoReportData.RolledOverChats = allChats.Count((QueueSessionDetails s) => s.SessionEndTime >= interval.Item1 && s.SessionEndTime <= interval.Item2 && s.SessionState == SessionState.RolledOver);
				dradazoReportData.WithinAsaChats = sessions.Count((QueueSessionDetails s) => s.SessionAcceptedTime.HasValue && s.WaitTime <= TimeSpan.FromSeconds(value));
				dradazoReportData.AsaPercentage = ((sessions.Count() > 0) ? ((double)dradazoReportData.WithinAsaChats / (double)sessions.Count() * 100.0).ToString("f1") : "n/a");
				List<int> agentsInInterval = ((IAgentAvailabilityData)DataLayer.DashboardData.Instance).AgentsInQueueAt(p.QueueId, interval.Item1);
				List<int> available = (from a in agentsInQueue.Keys
				where agentsInInterval.Contains(a) && (from h in presenceHistory[a]
					where h.Timestamp < interval.Item1
					select h).FirstOrDefault<ExpertQueueAvailabilityRecord>().PresenceValue() == "Available"
				select a).ToList<int>();
				dradazoReportData.AvailableAgentCount = available.Count;
				dradazoReportData.AvailableAgents = (from a in agentsInQueue
					where available.Contains(a.Key)
					select a into e
					select e.Value.DisplayName).Aggregate(string.Empty, (string s, string s1) => s + s1 + "; ");
				dradazoReportData.UnavailableAgentCount = agentsInInterval.Count - dradazoReportData.AvailableAgentCount;
				dradazoReportData.UnavailableAgents = (from a in agentsInQueue
					where !available.Contains(a.Key) && agentsInInterval.Contains(a.Key)
					select a into e
					select e.Value.DisplayName).Aggregate(string.Empty, (string s, string s1) => s + s1 + "; ");
				List<ConcurrentChatData> list4 = (from i in DataLayer.ReportData.Instance.GetChatIntervals(p.QueueIds, interval.Item1, interval.Item2)
				where available.Contains(i.Key)
				select i into i
				select new ConcurrentChatData(DataLayer.ExpertData.Instance.GetExpertDisplayName(i.Key), i.Value.Count, ConcurrentChatChartHelpers.CalculateOverlappingSessions(i.Value).Count, i.Value.Count - ConcurrentChatChartHelpers.CalculateOverlappingSessions(i.Value).Count)).ToList();
				foreach (int num in agentsInInterval) {
					int agentId = num;
					if (available.Contains(agentId)) {
						Agent agent = agentsInQueue[agentId];
						if (list4.All((ConcurrentChatData a) => a.Label != agent.DisplayName)) {
							list4.Add(new ConcurrentChatData(agent.DisplayName, 0, 0, 0));
						}
					}
				}
				list4 = (from i in list4
				orderby i.Label
				select i).ToList<ConcurrentChatData>();
				dradazoReportData.NotMaxConcurrentCount = list4.Count((ConcurrentChatData i) => i.ConcurrentChats < i.TotalChats || i.TotalChats == 0);
				dradazoReportData.AgentsNotMaxConcurrent = (from i in list4
				where i.ConcurrentChats < i.TotalChats || i.TotalChats == 0
				select i).Aggregate(string.Empty, (string s, ConcurrentChatData chatData) => s + chatData.Label + "; ");
				dradazoReportData.AgentConcurrencyPctInterval = list4.Aggregate(string.Empty, (string s, ConcurrentChatData chatData) => s + string.Format("{0}: {1:f1}%\r\n", chatData.Label, (chatData.TotalChats > 0) ? ((double)chatData.ConcurrentChats / (double)chatData.TotalChats * 100.0) : 0.0));
				dradazoReportData.AgentChatsInInterval = list4.Aggregate(string.Empty, (string s, ConcurrentChatData chatData) => s + $"{chatData.Label}: {chatData.TotalChats}\r\n");
				List<ConcurrentChatData> agentData = (from i in DataLayer.ReportData.Instance.GetChatIntervals(p.QueueIds, p.StartTime, interval.Item2)
				select i into i
				select new ConcurrentChatData(DataLayer.ExpertData.Instance.GetExpertDisplayName(i.Key), i.Value.Count, ConcurrentChatChartHelpers.CalculateOverlappingSessions(i.Value).Count, i.Value.Count - ConcurrentChatChartHelpers.CalculateOverlappingSessions(i.Value).Count)).ToList();
				foreach (int num2 in agentsInInterval) {
					Agent agent2 = agentsInQueue[num2];
					if (agentData.All((ConcurrentChatData a) => a.Label != agent2.DisplayName)) {
						agentData.Add(new ConcurrentChatData(agent2.DisplayName, 0, 0, 0));
					}
				}
				agentData = (from i in agentData
				orderby i.Label
				select i).ToList<ConcurrentChatData>();
				dradazoReportData.AgentConcurrencyPctIntervalDay = agentData.Aggregate(string.Empty, (string s, ConcurrentChatData chatData) => s + string.Format("{0}: {1:f1}%\r\n", chatData.Label, (chatData.TotalChats > 0) ? ((double)chatData.ConcurrentChats / (double)chatData.TotalChats * 100.0) : 0.0));
				dradazoReportData.AgentCumulativeChatCounts = agentData.Aggregate(string.Empty, (string s, ConcurrentChatData chatData) => s + $"{chatData.Label}: {chatData.TotalChats}\r\n");
				dradazoReportData.AsaForInterval = FormatTimespan((sessions.Count() > 0 ? TimeSpan.FromSeconds(sessions.Average((QueueSessionDetails s) => s.WaitTime.TotalSeconds)) : TimeSpan.Zero));
				List<QueueSessionDetails> sessionsForDay = allChats.Where((QueueSessionDetails s) => s.SessionStartTime >= p.StartTime && s.SessionStartTime <= interval.Item2).ToList();
				dradazoReportData.AsaCumulativeDay = FormatTimespan((sessionsForDay.Count > 0 ? TimeSpan.FromSeconds(sessionsForDay.Average((QueueSessionDetails s) => s.WaitTime.TotalSeconds)) : TimeSpan.Zero));
				Dictionary<string, TimeSpan> avgs = new Dictionary<string, TimeSpan>();
				foreach (int num3 in agentsInInterval) {
					int agentId = num3;
					Agent agent3 = agentsInQueue[agentId];
					List<QueueSessionDetails> list5 = (from s in sessions
						where s.ExpertID == agentId
						select s).ToList<QueueSessionDetails>();
					avgs[agent3.DisplayName] = TimeSpan.FromSeconds(list5.Count > 0 ? list5.Average((QueueSessionDetails s) => s.WaitTime.TotalSeconds) : 0.0);
				}
				dradazoReportData.AgentAsaForInterval = avgs.OrderBy((KeyValuePair<string, TimeSpan> kv) => kv.Key).Aggregate(string.Empty, (string s, KeyValuePair<string, TimeSpan> pair) => s + pair.Key + ": " + FormatTimespan(pair.Value) + "\r\n");
				avgs = new Dictionary<string, TimeSpan>();
				foreach (int num4 in agentsInInterval) {
					int agentId = num4;
					Agent agent4 = agentsInQueue[agentId];
					List<QueueSessionDetails> list6 = (from s in sessionsForDay
						where s.ExpertID == agentId
						select s).ToList<QueueSessionDetails>();
					avgs[agent4.DisplayName] = TimeSpan.FromSeconds(list6.Count > 0 ? list6.Average((QueueSessionDetails s) => s.WaitTime.TotalSeconds) : 0.0);
				}
				dradazoReportData.AgentAsaCumulativeForDay = avgs.OrderBy((KeyValuePair<string, TimeSpan> kv) => kv.Key).Aggregate(string.Empty, (string s, KeyValuePair<string, TimeSpan> pair) => s + pair.Key + ": " + FormatTimespan(pair.Value) + "\r\n");
				list3.Add(dradazoReportData);
			}
			return GridHelpers.CustomGrid(list3, columns);
		}

		private static string FormatTimespan(TimeSpan t)
		{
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
