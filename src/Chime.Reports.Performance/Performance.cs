/*
 * Builds the Performance category reports from chat session data: a column chart of chats under
 * versus over a queue's target ASA with drill-down grids, grids of manager-completed and deflected
 * sessions, and stacked concurrency-percentage charts by agent and by time interval. Each report
 * class exposes its title, chart type and category, and turns a ReportParams into a ChartBase
 * through Queue and, for most, Global. Data comes from the ReportData, DashboardData and
 * ExpertData singletons. Interval reports split the range with
 * ReportTimeUtilities.GetFormatAndIntervals and label each interval by its start, as a round-trip
 * "O" string or through p.ConvertDate for CSV export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.Data;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;

namespace Chime.Reports.Performance
{
    /// <summary>
    /// Per-interval record pairing integer chat counts with string fields for percentages, ASA
    /// values and agent listings.
    /// </summary>
    public class ChatPerformanceByIntervalData
    {
        public DateTime IntervalStart {  get; set; }
        public string Interval { get; set; }
        public int IncomingChats { get; set; }

        public int OngoingChats { get; set; }
        public int CompletedChats { get; set; }
        public int DisconnectedChats { get; set; }
        public int DroppedChats { get; set; }
        public int RolledOverChats { get; set; }
        public int WithinAsaChats { get; set; }
        public string AsaPercentage { get; set; }
        public int AvailableAgentCount { get; set; }
        public string AvailableAgents { get; set; }
        public int UnavailableAgentCount { get; set; }
        public string UnavailableAgents { get; set; }
        public int NotMaxConcurrentCount { get; set; }
        public string AgentsNotMaxConcurrent { get; set; }

        public string AgentConcurrencyPctInterval { get; set; }

        public string AgentConcurrencyPctIntervalDay { get; set; }

        public string AgentChatsInInterval { get; set; }

        public string AgentCumulativeChatCounts { get; set; }
        public string AsaForInterval { get; set; }
        public string AsaCumulativeDay { get; set; }
        public string AgentAsaForInterval { get; set; }
        public string AgentAsaCumulativeForDay { get; set; }

    }

    /// <summary>
    /// Splits chats in each time interval by whether their wait time was within the queue's target
    /// ASA, and drills into the matching sessions.
    /// </summary>
    public class ChatsOverTargetASA : IQueueReport, IReport, IDrillDownReport
    {
        public string Title { get { return "Chats Under vs Over Target ASA"; } }
        public string ChartType { get { return "scrollcolumn2d"; } }
        public bool StartOnly { get { return false; } }
        public ReportCategory Category { get { return ReportCategory.Performance; } }

        public ChartBase Queue(ReportParams p)
        {
            // The joined queue id string is embedded in every drill-down link so DrillDown can
            // fetch the same queues again.
            var queueIdStr = p.QueueIds.ConcatQueueIds();

            var formatAndIntervals = ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);
            var asaData = ReportData.Instance.GetByQueueASA(p.QueueIds, p.StartTime, p.EndTime);
            // With no target configured, int.MaxValue makes every wait count as under target, so
            // the over series is all zeros.
            var targetASA = ReportData.Instance.GetTargetASA(p.QueueId) ?? int.MaxValue;

            // Both interval bounds are inclusive, and a missing WaitTime counts as zero seconds
            // and so lands under target; with a target of 30, a 30-second wait is Under and a
            // 31-second wait is Over.
            var chatsUnderTargetData = formatAndIntervals.Intervals.Select(r => new
            {
                time = p.IsCsv ? p.ConvertDate(r.Item1, "O") : r.Item1.ToString("O"),
                count = asaData.Count(s => s.SessionStartTime >= r.Item1 && s.SessionStartTime <= r.Item2 && s.WaitTime.GetValueOrDefault().TotalSeconds <= targetASA),
                link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2, "Under")
            }).ToArray();

            // Uses the same interval test as the under series with the wait comparison negated, so
            // each session inside an interval falls in exactly one of the two series.
            var chatsOverTargetData = formatAndIntervals.Intervals.Select(r => new
            {
                time = p.IsCsv ? p.ConvertDate(r.Item1, "O") : r.Item1.ToString("O"),
                count = asaData.Count(s => s.SessionStartTime >= r.Item1 && s.SessionStartTime <= r.Item2 && s.WaitTime.GetValueOrDefault().TotalSeconds > targetASA),
                link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2, "Over")
            }).ToArray();

            // Each series holds one (count, link) pair per interval, in interval order, so its
            // points line up with the categories built below; counts use the invariant culture so
            // the digits do not depend on the server locale.
            var otherChartValues = new Dictionary<string, List<Tuple<string, string>>>
            {
                ["Under Target ASA"] = chatsUnderTargetData.Select(kv => Tuple.Create(kv.count.ToString(System.Globalization.CultureInfo.InvariantCulture), kv.link)).ToList(),
                ["Over Target ASA"] = chatsOverTargetData.Select(kv => Tuple.Create(kv.count.ToString(System.Globalization.CultureInfo.InvariantCulture), kv.link)).ToList()
            };

            var title = this.Title + " between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;

            // Labels are built the same way as the time values above, so category labels match the
            // series points.
            var categories = formatAndIntervals.Intervals.Select(r =>
            {
                if (!p.IsCsv)
                {
                    return r.Item1.ToString("O");
                }
                return p.ConvertDate(r.Item1, "O");
            }).ToList();
            var megaChart = new MultiSeriesChart(ChartInfo.IntData(title), categories, otherChartValues)
            {
                LabelHeader = "Date " + p.Offset.DisplayName
            };
            return megaChart;
        }

        /// <summary>
        /// The filter text is compared exactly: "Under" keeps waits within target, and any other
        /// value, including "Over", keeps waits above it.
        /// </summary>
        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);

            var data = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, SessionStateFilter.ConnectedCompleted);

            // The target is read for the first queue id only, so a multi-queue drill-down is
            // filtered against that one queue's target.
            var targetASA = ReportData.Instance.GetTargetASA(Convert.ToInt32(args.QueueIds.FirstOrDefault())) ?? int.MaxValue;
            if (args.FilterParam == "Under")
            {
                data = data.Where(r => r.WaitTime.TotalSeconds <= targetASA).ToList();
            }
            else
            {
                data = data.Where(r => r.WaitTime.TotalSeconds > targetASA).ToList();
            }

            // The first argument is false here, as in the other non-CSV calls in this file, and no
            // time offset is passed.
            var grid = data.BasicDetailsGrid(false, null);

            // Receives the queue count so it can add a queue name column when several queues are
            // shown.
            DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, data, grid);

            return grid;
        }

    }

    /// <summary>
    /// Lists sessions in the Declined state that have at least one expert whose decline reason is
    /// Completed or ExpertKill.
    /// </summary>
    public class CompletedByManager : IQueueReport, IReport, IGlobalReport {
        public string Title { get { return " Chats Completed by Manager"; } }
        public string ChartType { get { return "extjsgrid"; } }
        public bool StartOnly { get { return false; } }
        public ReportCategory Category { get { return ReportCategory.Performance; } }

        public ChartBase Global(ReportParams p)
        {
            var data = DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime, p.EndTime, SessionStateFilter.Declined, s => s.SessionExperts.Any(se => se.DeclineReason == (int)ExpertResponse.Completed || se.DeclineReason == (int)ExpertDeclineReason.ExpertKill));
            // Only the global report orders rows by session id; the queue report keeps the order
            // the data call returns.
            data = data.OrderBy(r => r.id).ToList();

            if (p.IsCsv)
            {
                // Newlines in seeker names are turned into spaces so each session stays on a
                // single CSV row.
                data.ForEach(r => r.seekerName = r.seekerName.Replace("\n", " "));

            }

            var grid = data.BasicDetailsGrid(p.IsCsv, p.Offset);



            // Receives the number of selected queues so it can add a queue name column for
            // multi-queue output.
            DrillDownHelpers.AddQueueNameColumnForGlobals(p.QueueIds.Count, data, grid);

            return grid;

        }

        public ChartBase Queue(ReportParams p)
        {
            var data = DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime, p.EndTime, SessionStateFilter.Declined, s => s.SessionExperts.Any(se => se.DeclineReason == (int)ExpertResponse.Completed || se.DeclineReason == (int)ExpertDeclineReason.ExpertKill));

            if (p.IsCsv)
            {
                data.ForEach(r => r.seekerName = r.seekerName.Replace("\n", " "));
            }

            return data.BasicDetailsGrid(p.IsCsv, p.Offset);
        }
    }

    /// <summary>
    /// Charts, for each agent, how many of their chats overlapped another of their chats versus ran
    /// alone, as percentages.
    /// </summary>
    public class ConcurrentChatsByAgent : IQueueReport, IReport, IGlobalReport
    {
        public bool StartOnly { get { return false; } }
        public string Title { get { return "Concurrent Chat Percentage by Agent"; } }
        public string ChartType { get { return "scrollstackedcolumn2d"; } }
        public ReportCategory Category { get { return ReportCategory.Performance; } }

        public ChartBase Global(ReportParams p)
        {
            return GetConcurrentChatsByAgent(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            var chart = GetConcurrentChatsByAgent(p);
            // Only the single-queue view adds a trendline, taken from p.QueueId.
            TrendlineHelper.AddConcurrentTrendline(chart, p.QueueId);
            return chart;
        }



        /// <summary>
        /// For each expert, maxChats is their total chat count and minChats is the chats not
        /// reported as overlapping; with 5 chats of which 2 overlap, the record gets 5, 2 and 3.
        /// </summary>
        private static ChartBase GetConcurrentChatsByAgent(ReportParams p)
        {
            var chatsByExpert = ReportData.Instance.GetChatIntervals(p.QueueIds, p.StartTime, p.EndTime);

            var chatIntervals = chatsByExpert.Select(interval =>
            {
                var maxChats = interval.Value.Count;
                var overlappedSessions = ConcurrentChatChartHelpers.CalculateOverlappingSessions(interval.Value);
                var minChats = maxChats - overlappedSessions.Count;
                return new ConcurrentChatData(ExpertData.Instance.GetExpertDisplayName(interval.Key), maxChats, overlappedSessions.Count, minChats);
            }).ToList();

            {
                // Agents are sorted by display name so the column order is stable.
                chatIntervals = chatIntervals.OrderBy(ci => ci.Label).ToList();
                var title = "Concurrent Chat Percentage by Agent between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;
                var stackedData = ConcurrentChatChartHelpers.FormatConcurrentChatChartSeries(chatIntervals);

                var chart = new MultiSeriesChart(ChartInfo.PercentageData(title),
                    chatIntervals.Select(kv => kv.Label),
                    stackedData)
                {
                    LeaveLabelsAlone = true,
                    LabelHeader = "Agent"
                };

                return chart;
            }
        }
    }

    public class ConcurrentChatsOverTime : IQueueReport, IReport, IGlobalReport
    {
        public bool StartOnly { get { return false; } }
        public string Title { get { return "Concurrent Chat Percentage over Time"; } }
        public string ChartType { get { return "scrollstackedcolumn2d"; } }
        public ReportCategory Category { get { return ReportCategory.Performance; } }

        public ChartBase Global(ReportParams p)
        {
            return GetConcurrentChatsOverTime(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            var chart = GetConcurrentChatsOverTime(p);
            TrendlineHelper.AddConcurrentTrendline(chart, p.QueueId);
            return chart;
        }

        /// <summary>
        /// Builds the same concurrency split as by-agent, but with one column per time interval
        /// summed over all experts.
        /// </summary>
        private static ChartBase GetConcurrentChatsOverTime(ReportParams p)
        {


            var data = ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);

            var chatsByExpert = ReportData.Instance.GetChatIntervals(p.QueueIds, p.StartTime, p.EndTime);

            var chatIntervals = new List<ConcurrentChatData>();

            foreach (var interval in data.Intervals)
            {
                var label = p.IsCsv ? p.ConvertDate(interval.Item1, "O") : interval.Item1.ToString("O");
                // Counts every expert's chats that touch the interval, including chats that only
                // partly overlap it.
                var maxChats = chatsByExpert.Values.SelectMany(kv => kv).Count(chat => IntervalContainsChat(interval, chat));
                var totalMinChats = 0;
                var totaloverlap = 0;
                // Overlap is measured separately within each expert's chats for the interval, so
                // two different experts chatting at the same time add nothing to the overlap
                // total.
                foreach (var value in chatsByExpert.Keys)
                {
                    var chats = chatsByExpert[value].Where(chat => IntervalContainsChat(interval, chat)).ToList();

                    var overlappedSessions = ConcurrentChatChartHelpers.CalculateOverlappingSessions(chats);
                    totaloverlap += overlappedSessions.Count;
                    // With 4 of an expert's chats in the interval and 2 of them overlapping, that
                    // expert adds 2 to the overlap total and 2 to the minimum total.
                    var minChats = chats.Count - overlappedSessions.Count;
                    totalMinChats += minChats;
                }
                chatIntervals.Add(new ConcurrentChatData(label, maxChats, totaloverlap, totalMinChats));

            }
            {
                var title = "Concurrent Chat Percentage between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;

                var stackedData = ConcurrentChatChartHelpers.FormatConcurrentChatChartSeries(chatIntervals);

                var chart = new MultiSeriesChart(ChartInfo.PercentageData(title),
                    chatIntervals.Select(kv => kv.Label),
                    stackedData)
                {
                    LabelHeader = "Date " + p.Offset.DisplayName
                };
                return chart;
            }
        }

        /// <summary>
        /// True when the chat and interval share any moment, bounds included; a chat from 10:05 to
        /// 10:20 touches both 10:00–10:15 and 10:15–10:30, so it is counted in each.
        /// </summary>
        private static bool IntervalContainsChat(Tuple<DateTime, DateTime> interval, DateTimeInterval chat)
        {
            return chat.Start <= interval.Item2 && chat.End >= interval.Item1;
        }
    }
    /// <summary>
    /// Lists sessions in the Deflected state as a grid, with a queue name column added for the
    /// global view.
    /// </summary>
    public class DeflectedChatDetails : IQueueReport, IReport, IGlobalReport
    {
        public string Title { get { return "Deflected Chat Details"; } }
        public string ChartType { get { return "extjsgrid"; } }
        public bool StartOnly { get { return false; } }
        public ReportCategory Category { get { return ReportCategory.Performance; } }

        public ChartBase Global(ReportParams p)
        {
            var state = SessionStateFilter.Deflected;
            var data = DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime, p.EndTime, state);

            // The CSV flag and time offset are passed to the grid builder so export output and
            // date display follow the request.
            var grid = data.DeflectedGrid(p.IsCsv, p.Offset);

            DrillDownHelpers.AddQueueNameColumnForGlobals(p.QueueIds.Count, data, grid);

            return grid;
        }

        public ChartBase Queue(ReportParams p)
        {
            var state = SessionStateFilter.Deflected;

            // Same query and grid as Global, but without the queue name column.
            return DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime, p.EndTime, state).DeflectedGrid(p.IsCsv, p.Offset);
        }
    }


}
