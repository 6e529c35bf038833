/*
 * Builds a grid of chat statistics in 15-minute slices for the day that starts at the report
 * start, with no totals row. The report takes only a start time, so Queue works out its own end.
 * It loads the sessions for all queue ids once and filters them in memory for each slice. Each row
 * is computed by ChatStatisticSummaryData with the ASA target of p.QueueId and carries the slice's
 * start and end as hour:minute text.
 */
using System;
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
    public class ChatStatisticsSummaryForOneDay : IQueueReport
    {
        /// <summary>
        /// True: only a start time is taken; Queue never reads p.EndTime.
        /// </summary>
        public bool StartOnly { get { return true; } }

        public string Title { get { return "Chat Statistics for One Day  (15 minutes)"; } }

        public string ChartType { get { return "extjsgrid"; } }

        public ReportCategory Category { get { return ReportCategory.Qualitative; } }

        public ChartBase Queue(ReportParams p)
        {
            // The end is one day after the start but is clamped to the current UTC time, so a day
            // still in progress only gets slices up to now. Because the comparison uses
            // DateTime.UtcNow, StartTime is treated as UTC here.
            var end = p.StartTime.AddDays(1);
            if (end > DateTime.UtcNow)
                end = DateTime.UtcNow;

            // Create time slices.
            var intervals = ReportTimeUtilities.GetIntervals(TimeFrames.Minute15, p.StartTime, end, p.Offset);

            // Get ASA target for the queue.
            var asaTarget = ReportData.Instance.GetTargetASA(p.QueueId);

            // Get all sessions.
            var queueSessions = DashboardData.Instance.GetQueueSessionDetails(p.QueueIds, p.StartTime, end);

            // One row per 15-minute slice, so a full day gives 96 rows; unlike the date report
            // there is no totals row.
            var rows = new List<ChatStatisticSummaryData>();

            // Get summary data for each slice.
            foreach (var interval in intervals)
            {
                // Inclusive bounds; a session's start time alone decides its slice.
                var sessionsInTimeFrame = queueSessions.Where(s => s.SessionStartTime >= interval.Item1
                                                                 && s.SessionStartTime <= interval.Item2).ToList();

                // Only hour and minute are shown, after p.ConvertDate applies the report offset;
                // the day is the one the user picked.
                var summaryData = new ChatStatisticSummaryData(sessionsInTimeFrame, asaTarget)
                {
                    StartDate = p.ConvertDate(interval.Item1, "HH:mm"),
                    EndDate = p.ConvertDate(interval.Item2, "HH:mm")
                };

                rows.Add(summaryData);
            }

            // Create labels for the grid.
            var labels = new[]
                             {
                                 new GridLabel(p.IsCsv ? "Start Time " + p.Offset.DisplayName : "Start Time", "StartDate"),
                                 new GridLabel(p.IsCsv ? "Stop Time " + p.Offset.DisplayName : "Stop Time", "EndDate", "border-right: 1px solid #ddd;", right:true),
                                 new GridLabel("Total", "TotalChats"),
                                 new GridLabel("Answered", "AnsweredChats"),
                                 new GridLabel("Answered Within Target ASA", "AnsweredChatsWithinASATarget"),
                                 new GridLabel("Abandoned", "AbandonedChats"),
                                 new GridLabel("Abandoned After Target ASA", "AbandonedChatsAfterASATarget", "border-right: 1px solid #ddd;", right:true),

                                 new GridLabel("Answered %", "AnsweredPercentageStr"),
                                 new GridLabel("Within Target ASA %", "AnsweredWithinASATargetPercentageStr"),
                                 new GridLabel("Abandoned %", "AbandonedPercentageStr"),
                                 new GridLabel("Abandoned After Target ASA %", "AbandonedAfterASATargetPercentageStr", "border-right: 1px solid #ddd;", right: true),

                                 new GridLabel("Avg Chat Duration", "AverageChatDurationStr"),
                                 new GridLabel("Avg Wait Time", "AverageWaitTimeStr"),
                                 new GridLabel("Avg Abandoned Wait Time", "AverageAbandonedWaitTimeStr")
                             };

            // The first two labels add the offset name only for CSV output, where the times
            // otherwise lack a zone.
            return GridHelpers.CustomGrid(rows, labels);
        }
    }
}
