using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using DataLayer;
using System.Reflection;
using log4net;
using Microsoft.ApplicationInsights;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Report;
using Chime.Utils;
using Chime.FusionCharts;
using Chime.ReportUtilities;

namespace ChimeSH.Model
{
    /// <summary>
    /// Per-agent statistics for one queue, formatted for display. Each figure is computed on its
    /// own. A failing query puts that figure's exception message in its place instead of failing
    /// the whole model.
    /// </summary>
    public class ExpertStatisticsModel
    {
        public string numConversation { get; set; }
        public string ASAbyAgent { get; set; }
        public string AvgChatDuration { get; set; }
        public string SumChatDuration { get; set; }
        public List<ExpertQueueAvailabilityRecord> availabilityHistory { get; set; }
        public object lineChartData { get; set; }
        public object chatHistory { get; set; }
        public object pieChartData { get; set; }
        public double chatConcurrency { get; set; }

        private readonly static ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ExpertStatisticsModel(int userID, int queueID, DateTime start, DateTime stop)
        {
            numConversation = NumAgentConversations(userID, queueID, start, stop);
            ASAbyAgent = ASAByAgent(userID, queueID, start, stop);
            AvgChatDuration = AverageChatDurationByAgent(userID, queueID, start, stop);
            SumChatDuration = TotalChatDurationByAgent(userID, queueID, start, stop);

            lineChartData = ChatsAnsweredByAgent(userID, queueID, start, stop);
            pieChartData = AgentActivityState(userID, queueID, start, stop);
            chatHistory = AgentConversations(userID, queueID, start, stop);

            // Records with a Timestamp before start are dropped even if the query returns them.
            availabilityHistory = DashboardData.Instance.AvailabilityHistoryForAgentInQueue(queueID, userID, start, stop).Where(e => e.Timestamp >= start).ToList();
        }

        /// <summary>
        /// Lighter form ending at the current time. It leaves SumChatDuration, the charts and
        /// availabilityHistory unset, and it is the only constructor that fills chatConcurrency.
        /// </summary>
        public ExpertStatisticsModel(int userID, int queueID, DateTime start)
        {
            // One "now" is read once so all figures cover the same window.
            DateTime now = DateTime.UtcNow;
            numConversation = NumAgentConversations(userID, queueID, start, now);
            ASAbyAgent = ASAByAgent(userID, queueID, start, now);
            AvgChatDuration = AverageChatDurationByAgent(userID, queueID, start, now);
            chatConcurrency = GetChatConcurrency(queueID, userID, start, now);
        }
        private static string NumAgentConversations(int userID, int queueID, DateTime startTime, DateTime endTime)
        {
            try
            {
                int count = ExpertData.Instance.AgentConversationCount(userID, queueID, startTime, endTime);
                return count.ToString();
            }
            catch (FormatException ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
        }

        private static string ASAByAgent(int userID, int queueID, DateTime startTime, DateTime endTime)
        {
            try
            {
                TimeSpan time = ExpertData.Instance.ASAForAgent(userID, queueID, startTime, endTime);
                // The days part is not printed, so 26 hours prints as 02:00:00.
                return time.ToString(@"hh\:mm\:ss");
            }
            catch (FormatException ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
        }

        private static string AverageChatDurationByAgent(int userID, int queueID, DateTime startTime, DateTime endTime)
        {
            try
            {
                TimeSpan time = ExpertData.Instance.AverageChatDurationForAgent(userID, queueID, startTime, endTime);
                // Same format as the ASA figure, so the days part is not printed here either.
                return time.ToString(@"hh\:mm\:ss");
            }
            catch (FormatException ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
        }

        private static string TotalChatDurationByAgent(int userID, int queueID, DateTime startTime, DateTime endTime)
        {
            try
            {
                TimeSpan time = ExpertData.Instance.TotalChatDurationForAgent(userID, queueID, startTime, endTime);
                // Hours come from TotalHours, so sums past a day stay whole. For example, 26h 5m
                // 3s gives "26:05:03" and 7h 5m 3s gives "07:05:03".
                return ((int)time.TotalHours).ToString("00", CultureInfo.InvariantCulture) + time.ToString(@"\:mm\:ss");
            }
            catch (FormatException ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
        }

        private static object ChatsAnsweredByAgent(int userID, int queueID, DateTime startTime, DateTime endTime)
        {
            try
            {
                // Both ends snap to quarter hours. The end is pushed one quarter past its snapped
                // value so the closing quarter is still covered.
                startTime = ReportTimeUtilities.RoundToQuarterHour(startTime);
                endTime = ReportTimeUtilities.RoundToQuarterHour(endTime).AddMinutes(15);
                List<DateTime> chatsAnsweredList = ExpertData.Instance.ChatsAnsweredByAgentOverTime(userID, queueID, startTime, endTime);
                FormatAndIntervals formatInterval = ReportTimeUtilities.GetFormatAndIntervals(startTime, endTime);

                var valuesByInterval = new Dictionary<DateTime, int>();

                if (formatInterval.TimeFrame == TimeFrames.Quarters || formatInterval.TimeFrame == TimeFrames.Days)
                    formatInterval.Intervals = formatInterval.Intervals.Where(i => i.Item2 <= DateTime.UtcNow).ToList();

                foreach (var interval in formatInterval.Intervals)
                    valuesByInterval[interval.Item1] = chatsAnsweredList.Count(s => s >= interval.Item1 && s <= interval.Item2);


                // Keys are written as round-trip ISO 8601 strings and counts in invariant culture,
                // independent of server locale.
                var valuesByCategory = valuesByInterval.Select(sels => new KeyValuePair<string, string>(sels.Key.ToString("O"), sels.Value.ToString(CultureInfo.InvariantCulture))).ToList();
                return new Chart(ChartInfo.IntData(""), valuesByCategory.Select(kv => new ChartData(kv.Key, kv.Value, "")).ToArray());
            }
            catch (FormatException ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
        }

        private static object AgentConversations(int userID, int queueID, DateTime startTime, DateTime endTime)
        {
            try
            {
                return ExpertData.Instance.ConversationDataForAgent(userID, queueID, startTime, endTime);
            }
            catch (FormatException ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }

        }

        /// <summary>
        /// Pie slices: sessions connected right now, conversations accepted in the range, and
        /// abandoned ones in the range.
        /// </summary>
        private object AgentActivityState(int userID, int queueID, DateTime startTime, DateTime endTime)
        {
            try
            {
                IReportData data = ReportData.Instance;

                var queueIDs = new List<int>();
                queueIDs.Add(queueID);

                var conversationCounts = data.GetAgentAbandonedCounts(queueIDs, startTime, endTime);

                // Null when the agent has no abandoned entry, and that slice's y is then null.
                int? abandonedSessions = conversationCounts.FirstOrDefault(a => a.ExpertId == userID)?.Count;
                // This is a current count, not limited to the startTime–endTime range.
                int connectedSessions = GetConnectedNow(queueID, userID);
                int acceptedSessions = ExpertData.Instance.AgentConversationCount(userID, queueID, startTime, endTime);

                return new List<object>
                {
                    new { name = "Connected", y = connectedSessions },
                    new { name = "Accepted", y = acceptedSessions },
                    new { name = "Declined/Ignored", y = abandonedSessions },
                };

            }
            catch (FormatException ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                return ex.Message;
            }
        }

        //Number of sessions the expert is currently connected to in a queue.
        private static int GetConnectedNow(int queueID, int userID)
        {
            int connectedNow = DashboardData.Instance.ConnectedSessionsForExpertInQueue(queueID, userID);
            // A negative count from the dashboard is shown as 0.
            if (connectedNow > 0)
                return connectedNow;
            else
                return 0;
        }

        // Percentage of how many times an expert is serving chats at the same time
        private static double GetChatConcurrency(int queueID, int userID, DateTime start, DateTime stop)
        {
            // Intervals are fetched for every agent in the queue, then narrowed to this one.
            var allChatIntervals = ReportData.Instance.GetChatIntervals(new List<int> { queueID }, start, stop);
            // An agent with no intervals, or an empty list, gives 0 instead of dividing by zero.
            if (!allChatIntervals.ContainsKey(userID))
                return 0;
            var chatIntervalsForExpert = allChatIntervals[userID];
            var chatCount = chatIntervalsForExpert.Count;
            if (chatCount == 0)
                return 0;
            var times = ConcurrentChatChartHelpers.CalculateOverlappingSessions(chatIntervalsForExpert);
            var numerator = (double)times.Count;
            var denominator = (double)chatCount;
            // Overlap entries over chats, as a percentage. For example, 3 overlaps in 12 chats
            // gives 25.
            return numerator / denominator * 100;
        }
    }
}
