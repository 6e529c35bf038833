/*
 * Plots the mean guest session rating for each time interval between the report's start and end,
 * and serves the global and queue views the same way. Ratings for the whole range are fetched once
 * and then split by interval, and each point carries a drill-down link built from the queue ids
 * and interval bounds. DrillDown turns such a parameter string back into a grid of rated sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Chime.FusionCharts;
using DataLayer;
using Chime.ReportUtilities;
using Chime.Utils;

namespace Chime.Reports.Performance
{
    public class AverageRatingOverTime : IQueueReport, IGlobalReport, IDrillDownReport
    {
        public bool StartOnly { get { return false; } }
        public string Title { get { return "Average Guest Rating over Time"; } }

        public string ChartType
        {
            get { return "scrollline2d"; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Dashboard; }
        }

        public ChartBase Global(ReportParams p)
        {
            return GetAverageRatingOverTime(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            return GetAverageRatingOverTime(p);
        }

        private ChartBase GetAverageRatingOverTime(ReportParams p)
        {
            var formatIntervals = ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);
            // Fetched once for the whole range; each interval below filters this one result.
            var ratings = ReportData.Instance.GetSessionRatings(p.QueueIds, p.StartTime, p.EndTime);

            var queueIdStr = p.QueueIds.ConcatQueueIds();
            var data = formatIntervals.Intervals.Select(interval =>
            {
                // Labels use the round-trip "O" format; CSV output goes through p.ConvertDate with
                // the same format instead.
                var formatted = p.IsCsv ? p.ConvertDate(interval.Item1, "O") : interval.Item1.ToString("O");

                // Both interval bounds are inclusive.
                var intervalRatings = ratings.Where(r => r.SessionStartTime >= interval.Item1 && r.SessionStartTime <= interval.Item2).ToList();

                // Average throws on an empty sequence, so an interval with no ratings is plotted
                // as 0, which keeps one point per interval.
                if ( !intervalRatings.Any() )
                {
                    return new RatingPoint(formatted, 0, this.DrilldownLink(queueIdStr, interval.Item1, interval.Item2) );
                }

                // For example, ratings 4, 5 and 3 give 4.0.
                var avgRating = intervalRatings.Average(r => r.Rating);

                return new RatingPoint(formatted, avgRating, this.DrilldownLink(queueIdStr, interval.Item1, interval.Item2));
            }).ToList();

            var title = "Average Guest Rating between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;

            // Values use the invariant culture so the decimal separator is a point whatever the
            // server locale, and each value keeps its drill-down link.
            var dictionary = new Dictionary<string, List<Tuple<string, string>>>
            {
                {
                    "Average Rating",
                    data.Select(kv => new Tuple<string, string>(kv.AvgRating.ToString(CultureInfo.InvariantCulture), kv.Link)).ToList()
                }
            };

            // The Y axis is fixed to 0–5 with two decimals, so an empty interval's 0 sits on the
            // axis floor.
            var chart = new MultiSeriesChart(new ChartInfo(title, string.Empty, string.Empty, 1) { Decimals = 2 , PYAxisMinValue = 0, PYAxisMaxValue = 5}, data.Select(kv => kv.Label), dictionary);
            chart.LabelHeader = "Date " + p.Offset.DisplayName;

            return chart;
        }

        private class RatingPoint
        {
            public readonly string Label;
            public readonly double AvgRating;
            public readonly string Link;

            public RatingPoint(string label, double avgRating, string link)
            {
                this.Label = label;
                this.AvgRating = avgRating;
                this.Link = link;
            }
        }

        /// <summary>
        /// Parses the parameter string, lists the matching sessions with ratings ordered by id, and
        /// passes the queue id count to AddQueueNameColumnForGlobals.
        /// </summary>
        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs(parameters);
            var data = DashboardData.Instance.GetQueueSessionDetailsWithRating(args.Ids, args.StartTime, args.EndTime).OrderBy(i => i.id).ToList();
            var grid = data.BasicDetailsGridWithRating();
            args.QueueIds.Length.AddQueueNameColumnForGlobals(data, grid);
            return grid;
        }
    }
}
