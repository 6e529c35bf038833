/*
 * Builds a per-session sentiment grid for the requested queues and window. Each drill-down record
 * becomes a SentimentRow of preformatted strings, and one of two header sets then picks the
 * columns. CSV output gets a session id column and start times shifted to the report zone. Screen
 * output instead gets an HTML button per row carrying the session id, added by AddDetailsLinks.
 * The second argument of each GridLabel must match a SentimentRow property name exactly, including
 * the lower-case started and seekerName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;


namespace Chime.Reports.Analytics
{
    public class SentimentSummaryDetails : IQueueReport
    {
        public bool StartOnly
        {
            get { return false; }
        }
        public string Title
        {
            get { return "Sentiment Summary Details"; }
        }

        public string ChartType
        {
            get { return "extjsgrid"; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Analytics; }
        }

        /// <summary>
        /// Every value except SessionId is stored as display text. Only DetailsLink is settable,
        /// because it is filled after the rows exist and only on the screen path.
        /// </summary>
        private class SentimentRow
        {
            public int SessionId { get; }
            public string DetailsLink { get; set; }
            public string started { get; }
            public string Question { get; }
            public string CommentScore { get; }
            public string SeekerScore { get; }
            public string AgentScore { get; }
            public string seekerName { get; }
            public SentimentRow(int sessionid, string starttime, string question, string commentscore, string seekerscore,
                string agentscore, string seekerName)
            {
                SessionId = sessionid;
                started = starttime;
                Question = question;
                CommentScore = commentscore;
                SeekerScore = seekerscore;
                AgentScore = agentscore;
                this.seekerName = seekerName;
            }
        }

        public ChartBase Queue(ReportParams p)
        {
            List<SentimentRow> sessions = SentimentData.Instance.GetQueueSentimentDrilldownData(p.QueueIds, p.StartTime, p.EndTime)
                .Select(info => {
                    int sessionid = info.SessionID;
                    string starttime;
                    string question = info.Question;
                    
                    // Scores are formatted as percentages with the invariant culture, so 0.8
                    // becomes "80.00 %"; a missing score stays null rather than becoming text.
                    string commentscore = info.GuestCommentSentimentScore?.ToString("P", System.Globalization.CultureInfo.InvariantCulture);
                    string seekerscore = info.GuestAggregateSentimentScore?.ToString("P", System.Globalization.CultureInfo.InvariantCulture);
                    string agentscore = info.AgentAggregateSentimentScore?.ToString("P", System.Globalization.CultureInfo.InvariantCulture);
                    string seekerName = info.SeekerName;

                    // Start times stay as stored unless the output is CSV and the zone is not UTC.
                    // When converting, the stored value is treated as UTC, and "o" writes the
                    // result in round-trip ISO 8601 form.
                    if (!(p.IsCsv) || p.Offset.Equals(TimeZoneInfo.Utc))
                        starttime = info.SessionStartTime.ToString("o");
                    else
                        starttime = TimeZoneInfo.ConvertTime(info.SessionStartTime, TimeZoneInfo.Utc, p.Offset).ToString("o");
                    return new SentimentRow(sessionid, starttime, question, commentscore, seekerscore,
                            agentscore, seekerName);
                }).ToList();

            GridLabel[] headers;
            
            // The CSV header names the zone because only this path converts times. It has no
            // DetailsLink column, so rows are never given links here.
            if (p.IsCsv)
            {
                headers = new []
                {
                    new GridLabel("Session ID", "SessionId"),
                    new GridLabel("Start Time " + p.Offset.DisplayName, "started"),
                    new GridLabel("Guest", "seekerName"),
                    new GridLabel("Guest Question", "Question"),
                    new GridLabel("Comment Score", "CommentScore"),
                    new GridLabel("Guest Score", "SeekerScore"),
                    new GridLabel("Agent Score", "AgentScore"),
                };

                return GridHelpers.CustomGrid(sessions, headers);
            }

            // Links must be set before CustomGrid reads the rows; the rows are class instances, so
            // setting them through the list changes the same objects.
            AddDetailsLinks(sessions);
                
            headers = new []
            {
                    new GridLabel("", "DetailsLink"),
                    new GridLabel("Start Time", "started"),
                    new GridLabel("Guest", "seekerName"),
                    new GridLabel("Guest Question", "Question"),
                    new GridLabel("Comment Score", "CommentScore"),
                    new GridLabel("Guest Score", "SeekerScore"),
                    new GridLabel("Agent Score", "AgentScore"),
                };

            return GridHelpers.CustomGrid(sessions, headers);
        }

        /// <summary>
        /// Only the integer session id is embedded, in a data-sessionid attribute on the button.
        /// </summary>
        private static string CreateDetailsLink(SentimentRow d)
        {
            return $@"<button class='btn btn-primary btn-xs view-session' data-sessionid='{d.SessionId}'><i class='glyphicons glyphicons-new-window'></i></button>";
        }

        private static void AddDetailsLinks(IEnumerable<SentimentRow> sessions)
        {
            foreach (SentimentRow d in sessions)
            {
                d.DetailsLink = CreateDetailsLink(d);
            }
        }
    }
}
