/*
 * Summarizes a list of queue sessions into totals, ASA-target counts and average times, and
 * exposes them as raw values, percentages and display strings. The list constructor sorts sessions
 * by state into answered (Completed or Connected) and abandoned (Dropped or TimedOut). Sessions in
 * any other state count only toward the total and the overall average wait. Percentages and
 * strings are computed on every read from the stored counts and spans, so changing a count later
 * changes them too. The parameterless constructor leaves every count and span at zero.
 */
using Chime.Enums;
using Chime.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace DataLayer.DTOs.Report
{
    public class ChatStatisticSummaryData
    {
        public int TotalChats { get; set; }
        public int AnsweredChats { get; set; }
        public int AnsweredChatsWithinASATarget { get; set; }
        public int AbandonedChats { get; set; }
        public int AbandonedChatsAfterASATarget { get; set; }
        public TimeSpan AverageChatDuration { get; set; }
        public TimeSpan AverageWaitTime { get; set; }
        public TimeSpan AverageAbandonedWaitTime { get; set; }
        public string AverageChatDurationStr
        {
            get
            {
                // The hh specifier shows only the 0–23 hour component and drops days, so an
                // average of 25 hours 5 minutes displays as 01:05:00.
                return AverageChatDuration.ToString(@"hh\:mm\:ss");
            }
        }
        public string AverageWaitTimeStr
        {
            get
            {
                return AverageWaitTime.ToString(@"hh\:mm\:ss");
            }
        }
        public string AverageAbandonedWaitTimeStr
        {
            get
            {
                return AverageAbandonedWaitTime.ToString(@"hh\:mm\:ss");
            }
        }

        public double AnsweredPercentage
        {
            get
            {
                // Each percentage divides by TotalChats, which includes sessions in neither group,
                // and returns 0 when there are no chats. For example, 3 answered out of 8 total
                // gives 37.5, which the f2 format shows as "37.50".
                return TotalChats != 0 ? ((double)AnsweredChats / (double)TotalChats) * 100.0 : 0;
            }
        }
        public string AnsweredPercentageStr
        {
            get
            {
                return AnsweredPercentage.ToString("f2");
            }
        }

        public double AnsweredWithinASATargetPercentage
        {
            get
            {
                return TotalChats != 0 ? ((double)AnsweredChatsWithinASATarget / (double)TotalChats) * 100.0 : 0;
            }
        }
        public string AnsweredWithinASATargetPercentageStr
        {
            get
            {
                return AnsweredWithinASATargetPercentage.ToString("f2");
            }
        }

        public double AbandonedPercentage
        {
            get
            {
                return TotalChats != 0 ? ((double)AbandonedChats / (double)TotalChats) * 100.0 : 0;
            }
        }
        public string AbandonedPercentageStr
        {
            get
            {
                return AbandonedPercentage.ToString("f2");
            }
        }

        public double AbandonedAfterASATargetPercentage
        {
            get
            {
                return TotalChats != 0 ? ((double)AbandonedChatsAfterASATarget / (double)TotalChats) * 100.0 : 0;
            }
        }
        public string AbandonedAfterASATargetPercentageStr
        {
            get
            {
                return AbandonedAfterASATargetPercentage.ToString("f2");
            }
        }

        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string Tag { get; set; }

        public ChatStatisticSummaryData() { }

        public ChatStatisticSummaryData( List<QueueSessionDetails> sessions, int? targetAsa )
        {
            List<QueueSessionDetails> answeredSessions = sessions.Where(s => (s.SessionState == SessionState.Completed || s.SessionState == SessionState.Connected)).ToList();
            List<QueueSessionDetails> abandonedSessions = sessions.Where(s => (s.SessionState == SessionState.Dropped || s.SessionState == SessionState.TimedOut)).ToList();

            TotalChats = sessions.Count;
            AnsweredChats = answeredSessions.Count;
            AbandonedChats = abandonedSessions.Count;
            // Without a target, every answered session counts as within target and the
            // abandoned-after-target count below is 0. A wait exactly equal to the target counts
            // as within it, not after it.
            AnsweredChatsWithinASATarget = targetAsa.HasValue ? answeredSessions.Count(s => s.WaitTime.TotalSeconds <= (double)targetAsa) : answeredSessions.Count;
            AbandonedChatsAfterASATarget = targetAsa.HasValue ? abandonedSessions.Count(s => s.WaitTime.TotalSeconds > (double)targetAsa) : 0;
            // Averaging is done by ReportTimeUtilities.AverageTimeSpan. Chat duration averages
            // only answered sessions, while the overall wait average covers every session,
            // including those in neither group.
            AverageChatDuration = ReportTimeUtilities.AverageTimeSpan( answeredSessions.Select( s => s.ConnectedTime ).ToList() );
            AverageWaitTime = ReportTimeUtilities.AverageTimeSpan( sessions.Select( s => s.WaitTime ).ToList() );
            AverageAbandonedWaitTime = ReportTimeUtilities.AverageTimeSpan( abandonedSessions.Select( s => s.WaitTime ).ToList() );
        }
    }
}
