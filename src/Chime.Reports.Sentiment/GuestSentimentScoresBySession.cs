/*
 * Builds a single-series line chart of the sentiment score for each message in the session named
 * by p.SessionId. Messages come from GetMessageSentimentsAndTimes with true, where the agent
 * version of this report passes false. Each message becomes a SentimentPoint. Its time label is
 * used both for the axis categories and inside the series tuples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using static Chime.ReportUtilities.ReportExtensions;

namespace Chime.Reports.Sentiment
{
    public class GuestSentimentScoresBySession : IQueueReport
    {
        public bool StartOnly
        {
            get { return false; }
        }

        public string Title
        {
            get { return "Message Sentiment Score Over Time for Guest"; }
        }

        public string ChartType
        {
            get { return "scrollline2d"; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Sentiment; }
        }

        public ChartBase Queue(ReportParams p)
        {
            return GetMessageSentimentOverTime(p);
        }

        /// <summary>
        /// Read-only holder of one message's time label and its score.
        /// </summary>
        private class SentimentPoint
        {
            public readonly string Label;
            public readonly double Score;

            public SentimentPoint(string label, double score)
            {
                Label = label;
                Score = score;
            }
        }
        private ChartBase GetMessageSentimentOverTime(ReportParams p)
        {
            var sessions = SentimentData.Instance.GetMessageSentimentsAndTimes(p.SessionId, true)
                .Select(info => new SentimentPoint((p.IsCsv) ? p.ConvertDate(info.SentTime, "O") : info.SentTime.ToString("O"), Convert.ToDouble(info.SentimentScore)))
                .ToList();
            
            var title = String.Format("Guest Sentiment Score For Session: {0}", p.SessionId);

            // There is one series named "Sentiment Score". Each tuple pairs the invariant-culture
            // score with the time label instead of a link.
            var metrics = new Dictionary<string, List<Tuple<string, string>>> {
                {
                    "Sentiment Score",
                    sessions.Select(kv => new Tuple<string, string>(kv.Score.ToString(System.Globalization.CultureInfo.InvariantCulture), kv.Label))
                        .ToList()
                },
            };

            // The primary y-axis is pinned to the 0 to 1 range, and values show two decimals.
            // Category labels are taken from the same list, so their order matches the series.
            var chart = new MultiSeriesChart(new ChartInfo(title, "", "", 1) { Decimals = 2, PYAxisMinValue = 0, PYAxisMaxValue = 1 }, sessions.Select(kv => kv.Label), metrics)
            {
                LabelHeader = String.Format("Session: {0}", p.SessionId)
            };

            return chart;
        }
    }
}
