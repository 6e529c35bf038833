/*
 * Builds a grid of chat statistics for the requested queues, with one row per distinct problem tag
 * and then a totals row. Queue loads the tagged sessions once for the whole range. It collects the
 * distinct ProblemTag values, then filters the list for each tag and passes that subset with the
 * queue's ASA target to ChatStatisticSummaryData. The rows and the column labels go to
 * GridHelpers.CustomGrid.
 */
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;

namespace Chime.Reports.Analytics
{
    public class ChatStatisticsSummaryByProblemTag : IQueueReport
    {
        public bool StartOnly { get { return false; } }

        public string Title { get { return "Chat Statistics By Problem Tag"; } }

        public string ChartType { get { return "extjsgrid"; } }

        public ReportCategory Category { get { return ReportCategory.Qualitative; } }

        /// <summary>
        /// There are no time slices: every row covers the whole range from p.StartTime to
        /// p.EndTime.
        /// </summary>
        public ChartBase Queue(ReportParams p)
        {
            // Get ASA target for the queue.
            var asaTarget = ReportData.Instance.GetTargetASA(p.QueueId);

            // Get all sessions.
            var queueSessions = DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime,
                                                                                                    p.EndTime);

            // Distinct is lazy and only runs when the foreach below enumerates it. Tag rows come
            // in the order each tag is first met in the session list, with no sorting.
            var tags = queueSessions.Select(s => s.ProblemTag).Distinct();

            var rows = new List<ChatStatisticSummaryData>();

            // Get summary data for each slice.
            foreach (var tag in tags)
            {
                // Copies the loop variable so the Where lambda captures this iteration's tag;
                // ToList runs the filter at once anyway.
                var thisTag = tag;

                // Despite the name, these are all sessions with this tag over the whole range.
                var sessionsInTimeFrame = queueSessions.Where(s => s.ProblemTag == thisTag).ToList();

                // Tag, not StartDate, fills the first column, as the Tag label below binds to it.
                var summaryData = new ChatStatisticSummaryData(sessionsInTimeFrame, asaTarget) { Tag = tag };

                rows.Add(summaryData);
            }

            // Add a totals row to the datablock.
            rows.Add(new ChatStatisticSummaryData(queueSessions, asaTarget) { Tag = "Totals" });

            // Create labels for the grid.
            var labels = new[]
                             {
                                 new GridLabel("Tag", "Tag", "border-right: 1px solid #ddd; font-weight: bold;", right:true),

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

            // If each session carries one tag, the tag rows' totals add up to the totals row,
            // since each session lands in exactly one tag row.
            return GridHelpers.CustomGrid(rows, labels);
        }
    }
}
