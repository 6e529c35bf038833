/*
 * Builds a three-series line chart of average guest, agent and guest-comment sentiment per time
 * interval for the selected queues, plus a drill-down grid of the sessions behind one point. Queue
 * hands off to GetSentimentSummaryChart, which fetches per-session sentiment rows once, buckets
 * them by each interval's start and end, averages each score type and attaches a drill-down link
 * carrying the queue ids, interval bounds and a filter key. DrillDown refetches rows for the
 * link's range, keeps sessions that have the score named by that key, formats them as strings and
 * adds a button per row before building the grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs.Report;

namespace Chime.Reports.Analytics
{
    public class SentimentSummaryGraph : IQueueReport, IDrillDownReport
    {
        public bool StartOnly => false;
        public string Title => "Sentiment Summary Graph";
        public string ChartType => "scrollline2d";
        public ReportCategory Category => ReportCategory.Analytics;

        public ChartBase Queue(ReportParams p)
        {
            return GetSentimentSummaryChart(p);
        }

        private class Temp
        {
            public int SessionId { get; }
            public double GuestScore { get; }
            public double AgentScore { get; }
            public double GuestComment { get; }
            public DateTime StartTime { get; }

            public Temp(int sessionid, DateTime starttime, double? guestscore, double? agentscore, double? guestcomment)
            {
                SessionId = sessionid;
                StartTime = starttime;
                GuestScore = guestscore ?? default(double);
                AgentScore = agentscore ?? default(double);
                GuestComment = guestcomment ?? default(double);
            }
        }

        public MultiSeriesChart GetSentimentSummaryChart(ReportParams p)
        {
            var queueIdStr = p.QueueIds.ConcatQueueIds();
            var formatAndIntervals = ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);
            var sessionInfo = SentimentData.Instance.GetQueueSentimentDrilldownData(p.QueueIds, p.StartTime, p.EndTime);
            var Sessions = sessionInfo.Select(info =>
            {
                var sessionid = info.SessionID;
                var guestscore = info.GuestAggregateSentimentScore;
                var agentscore = info.AgentAggregateSentimentScore;
                var guestcomment = info.GuestCommentSentimentScore;
                var starttime = info.SessionStartTime;

                return new Temp(sessionid, starttime, guestscore, agentscore, guestcomment);

            } ).ToList();


            // One point per interval; a session counts when its start time lies within the
            // interval's start and end, both inclusive, and the guest score is present. The
            // nullable Average returns null for an interval with no such sessions, null times 100
            // stays null, and the ?? turns it into 0. Example: scores 0.4 and 0.6 average to 0.5,
            // giving 50.
            var GuestScoreChartData = formatAndIntervals.Intervals.Select(i =>
            {   
                var label = p.ConvertDate(i.Item1, "O");
                var score = sessionInfo.Where(s => s.SessionStartTime >= i.Item1 && s.SessionStartTime <= i.Item2 && s.GuestAggregateSentimentScore.HasValue).Average(s => s.GuestAggregateSentimentScore) * 100;
                // The "guestScore" key must match the string DrillDown compares against, or the
                // drill-down will show all sessions unfiltered.
                return new { label = label, score = score ?? default(double), link = this.DrilldownLink(queueIdStr, i.Item1, i.Item2, "guestScore") }; 
            });

            // Same bucketing and zero-for-empty rule as the guest series, over the agent score,
            // with the "agentScore" filter key.
            var AgentScoreChartData = formatAndIntervals.Intervals.Select(i =>
            {
                var label = p.ConvertDate(i.Item1, "O");
                var score = sessionInfo.Where(s => s.SessionStartTime >= i.Item1 && s.SessionStartTime <= i.Item2 && s.AgentAggregateSentimentScore.HasValue).Average(s => s.AgentAggregateSentimentScore) * 100;
                return new { label = label, score = score ?? default(double), link = this.DrilldownLink(queueIdStr, i.Item1, i.Item2, "agentScore") };
            });

            // Same bucketing and zero-for-empty rule, over the guest comment score, with the
            // "commentScore" filter key.
            var CommentScoreChartData = formatAndIntervals.Intervals.Select(i =>
            {
                var label = p.ConvertDate(i.Item1, "O");
                var score= sessionInfo.Where(s => s.SessionStartTime >= i.Item1 && s.SessionStartTime <= i.Item2 && s.GuestCommentSentimentScore.HasValue).Average(s => s.GuestCommentSentimentScore) * 100;
                return new { label = label, score = score ?? default(double), link = this.DrilldownLink(queueIdStr, i.Item1, i.Item2, "commentScore") };
            });
            // Keys become the series names; each list holds score-and-link pairs in interval
            // order. Invariant culture keeps a dot as the decimal separator whatever the server
            // culture, so 50.5 never becomes "50,5".
            var data = new Dictionary<string, List<Tuple<string, string>>>
            {
                {
                    "Guest Sentiment Score",
                    GuestScoreChartData
                        .Select(kv =>
                            new Tuple<string, string>(kv.score.ToString(CultureInfo.InvariantCulture), kv.link))
                        .ToList()
                },
                {
                    "Agent Sentiment Score",
                    AgentScoreChartData
                        .Select(kv =>
                            new Tuple<string, string>(kv.score.ToString(CultureInfo.InvariantCulture), kv.link))
                        .ToList()
                },
                {
                    "Guest Comment Sentiment Score",
                    CommentScoreChartData
                        .Select(kv =>
                            new Tuple<string, string>(kv.score.ToString(CultureInfo.InvariantCulture), kv.link))
                        .ToList()
                }
            };
            // The Y axis is pinned to 0–100 with two decimals, matching the scores scaled by 100
            // above.
            var chartInfo = new ChartInfo("Sentiment Summary Graph", "", "", 1)
            {
                Decimals = 2,
                PYAxisMinValue = 0,
                PYAxisMaxValue = 100
            };
            // Labels come from the guest series only; all three series walk the same Intervals
            // with the same ConvertDate call, so each label lines up with the matching point in
            // every series.
            var labelheader = GuestScoreChartData.Select(r => r.label);
            return new MultiSeriesChart(chartInfo, labelheader, data)
            {
                LabelHeader = "Date " + p.Offset.DisplayName
            };
        }

        /// <summary>
        /// FilterParam is the key embedded in the chart link; any value other than the three
        /// handled here leaves every fetched session in the grid.
        /// </summary>
        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);
            var chats = SentimentData.Instance.GetQueueSentimentDrilldownData(args.Ids, args.StartTime, args.EndTime);
            if(args.FilterParam == "guestScore")
            {
                chats = chats.Where(s => s.GuestAggregateSentimentScore.HasValue).ToList();
            }
            else if(args.FilterParam == "agentScore")
            {
                chats = chats.Where(s => s.AgentAggregateSentimentScore.HasValue).ToList();
            }
            else if(args.FilterParam == "commentScore")
            {
                chats = chats.Where(s => s.GuestCommentSentimentScore.HasValue).ToList();
            }

            var sessions = chats.Select(info =>
            {
                var sessionid = info.SessionID;
                // The "o" format gives a round-trip ISO 8601 timestamp.
                var starttime = info.SessionStartTime.ToString("o");
                string question= info.Question.ToString();
                // "P" multiplies by 100 and adds a percent sign, so 0.5 becomes "50.00 %" in the
                // invariant culture. A missing score stays a null string through the ?. operator.
                string commentscore = info.GuestCommentSentimentScore?.ToString("P", CultureInfo.InvariantCulture);
                string seekerscore = info.GuestAggregateSentimentScore?.ToString("P", CultureInfo.InvariantCulture);
                string agentscore = info.AgentAggregateSentimentScore?.ToString("P", CultureInfo.InvariantCulture);

                return new DrilldownTemp(sessionid, starttime, question, commentscore, seekerscore, agentscore, info.SeekerName);

            }).ToList();
            // The rows are materialized with ToList first, so the links set here land on the same
            // objects handed to the grid. A deferred Select would build fresh objects on each
            // enumeration and lose them.
            AddDetailsLinks(sessions);

            // Each label's second argument is spelled exactly like a DrilldownTemp property name,
            // including the lowercase started and seekerName.
            GridLabel[] options = 
            {
                new GridLabel("", "DetailsLink"),
                new GridLabel("Start Time", "started"),
                new GridLabel("Guest", "seekerName"),
                new GridLabel("Guest Question", "Question"),
                new GridLabel("Comment Score", "CommentScore"),
                new GridLabel("Guest Score", "SeekerScore"),
                new GridLabel("Agent Score", "AgentScore"),
            };
            return GridHelpers.CustomGrid(sessions, options);
        }

        /// <summary>
        /// One grid row. Every value except SessionId is preformatted text. DetailsLink alone is
        /// settable because it is filled in after construction.
        /// </summary>
        private class DrilldownTemp
        {
            public int SessionId { get; }
            public string DetailsLink { get; set; }
            public string started { get; }
            public string Question { get;  }
            public string CommentScore { get; }
            public string SeekerScore { get; }
            public string AgentScore { get; }
            public string seekerName { get; }

            public DrilldownTemp(int sessionid, string starttime, string question, string commentscore, string seekerscore, string agentscore,string seekerName)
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

        private static string CreateDetailsLink(DrilldownTemp d)
        {
            // The button carries only an icon; the session id rides in the data-sessionid
            // attribute alongside the view-session class.
            return $"<button class='btn btn-primary btn-xs view-session' data-sessionid='{d.SessionId}'><i class='glyphicons glyphicons-new-window'></i></button>";
        }


        private static void AddDetailsLinks(IEnumerable<DrilldownTemp> sessions)
        {
            foreach (var session in sessions)
            {
                session.DetailsLink = CreateDetailsLink(session);
            }
        }
    }
}
