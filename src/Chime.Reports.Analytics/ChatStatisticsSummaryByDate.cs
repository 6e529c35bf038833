/*
 * Builds a grid report of chat statistics for the requested queues, with one row per day of the
 * report range and then a totals row. Queue first splits the range into daily slices. It then
 * loads every session for all the queue ids in one call and filters that list in memory for each
 * slice. Each subset goes with the ASA target of p.QueueId into ChatStatisticSummaryData, which
 * supplies the counts, percentages and averages that the grid columns name.
 */
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;

namespace Chime.Reports.Analytics
{
    public class ChatStatisticsSummaryByDate : IQueueReport
    {
        /// <summary>
        /// False: Queue reads both p.StartTime and p.EndTime, unlike the one-day reports that
        /// derive their own end.
        /// </summary>
        public bool StartOnly { get { return false; } }

        public string Title { get { return "Chat Statistics by Date"; } }

        /// <summary>
        /// Matches the grid object Queue returns from GridHelpers.CustomGrid rather than a chart.
        /// </summary>
        public string ChartType { get { return "extjsgrid"; } }

        public ReportCategory Category { get { return ReportCategory.Qualitative; } }

        /// <summary>
        /// The totals row is built from the whole session list rather than summed from the daily
        /// rows, so its averages and percentages are weighted over all sessions.
        /// </summary>
        public ChartBase Queue(ReportParams p)
        {
            // Create time slices.
            var intervals = ReportTimeUtilities.GetIntervals(TimeFrames.Daily, p.StartTime, p.EndTime, p.Offset);

            // Get ASA target for the queue.
            var asaTarget = ReportData.Instance.GetTargetASA(p.QueueId);

            // Get all sessions.
            var queueSessions = DashboardData.Instance.GetQueueSessionDetails(p.QueueIds, p.StartTime, p.EndTime);

            // Rows follow the order GetIntervals returns the slices, and the totals row is
            // appended last.
            var rows = new List<ChatStatisticSummaryData>();

            // Get summary data for each slice.
            foreach (var interval in intervals)
            {
                // Both bounds are inclusive, and only the start time places a session, so a chat
                // that runs past midnight stays in the day it began.
                var sessionsInTimeFrame = queueSessions.Where(s => s.SessionStartTime >= interval.Item1
                                                                 && s.SessionStartTime <= interval.Item2).ToList();

                // The slice start goes through p.ConvertDate with a year, abbreviated month name
                // and day pattern, so the date shown follows the report's offset.
                var summaryData = new ChatStatisticSummaryData(sessionsInTimeFrame, asaTarget) { StartDate = p.ConvertDate(interval.Item1, "yyyy-MMM-dd") };

                rows.Add(summaryData);
            }

            // Add a totals row to the datablock.
            rows.Add(new ChatStatisticSummaryData(queueSessions, asaTarget) { StartDate = "Totals" });

            // Create labels for the grid.
            var labels = new[]
                             {
                                 new GridLabel(p.IsCsv ? "Date " + p.Offset.DisplayName : "Date", "StartDate", "border-right: 1px solid #ddd; font-weight: bold;", right:true),

                                 new GridLabel("Total", "TotalChats"),
                                 new GridLabel("Answered", "AnsweredChats"),
                                 new GridLabel("Answered Within Target ASA", "AnsweredChatsWithinASATarget"),
                                 new GridLabel("Abandoned", "AbandonedChats"),
                                 new GridLabel("Abandoned After Target ASA", "AbandonedChatsAfterASATarget", "border-right: 1px solid #ddd;", right:true),

                                 new GridLabel("Answered %", "AnsweredPercentageStr"),
                                 new GridLabel("Answered Within Target ASA %", "AnsweredWithinASATargetPercentageStr"),
                                 new GridLabel("Abandoned %", "AbandonedPercentageStr"),
                                 new GridLabel("Abandoned After Target ASA %", "AbandonedAfterASATargetPercentageStr", "border-right: 1px solid #ddd;", right: true),

                                 new GridLabel("Avg Chat Duration", "AverageChatDurationStr"),
                                 new GridLabel("Avg Wait Time", "AverageWaitTimeStr"),
                                 new GridLabel("Avg Abandoned Wait Time", "AverageAbandonedWaitTimeStr")
                             };

            // Each GridLabel's second argument names the row field shown in that column; labels
            // with a border and right:true close the date, count and percentage groups.
            return GridHelpers.CustomGrid(rows, labels);
        }
    }
}
