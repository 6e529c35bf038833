/*
 * Charts a queue's average speed to answer as a line over time. The report range is split into
 * intervals, and each session's wait time is averaged into the interval its start time falls in.
 * Each point carries a drill-down link for its interval, and DrillDown later lists the sessions
 * behind that point.
 */
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

namespace Chime.Reports.Basic
{
    public class ASAOverTime : IQueueReport, IDrillDownReport
    {
        public bool StartOnly
        {
            get { return false; }
        }

        public string Title 
        { 
            get { return "ASA Over Time"; } 
        }

        public string ChartType 
        { 
            get { return "line"; } 
        }

        public ReportCategory Category
        {
            get { return ReportCategory.CustomerContact; }
        }

        public ChartBase Queue(ReportParams p)
        {
            return GetASAOverTime(p.QueueId, p.StartTime, p.EndTime, p.Offset, p.IsCsv);
        }

        public Chart GetASAOverTime(int queueId, DateTime startTime, DateTime endTime, TimeZoneInfo offset = null, bool isCsv = false)
        {
            var queueIds = new List<int> { queueId };
            // The offset must be resolved here because it is passed on for interval building and
            // label formatting, and its DisplayName is read for the CSV heading.
            offset = ReportTimeUtilities.GetOffsetOrDefault(offset);
            var intervalInfo = Chime.Utils.ReportTimeUtilities.GetFormatAndIntervals(startTime, endTime, offset);
            var asaData = ReportData.Instance.GetByQueueASA(queueIds, startTime, endTime);

            var chartData = intervalInfo.Intervals.Select(r =>
            {
                // Both interval bounds are inclusive.
                var intervalData = asaData
                    .Where(s => s.SessionStartTime >= r.Item1 && s.SessionStartTime <= r.Item2)
                    .ToList();

                // A session with no wait time counts as zero seconds, and an empty interval plots
                // 0 rather than throwing; waits of 30 s, 60 s and none average to 30.
                var avgSec = intervalData.Any() ?
                    intervalData.Average(s => s.WaitTime.GetValueOrDefault().TotalSeconds) :
                    0;

                // CSV rows show the time shifted by the offset, while the chart gets the raw
                // round-trip string. The value uses the invariant culture, so the decimal
                // separator is always a dot.
                return new ChartData(isCsv ? ReportTimeUtilities.FormatDateTimeWithOffset(r.Item1, offset, "O") : r.Item1.ToString("O"),
                    avgSec.ToString(CultureInfo.InvariantCulture),
                    this.DrilldownLink(queueId.ToString(), r.Item1, r.Item2));

            }).ToArray();

            var chart = new Chart(ChartInfo.TimeScaled(string.Empty), chartData);
            if (isCsv)
            {
                chart.CsvHeadings.Add("Date " + offset.DisplayName);
                chart.CsvHeadings.Add("Average Speed to Answer (seconds)");
            }

            // The trendline is added for both CSV and chart output.
            TrendlineHelper.AddASATrendline(chart, queueId);

            return chart;
        }

        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs(parameters);
            var acceptedStates =
                  DataLayer.SessionStateFilter.Accepted 
                | DataLayer.SessionStateFilter.Abandoned;

            // Only accepted or abandoned sessions are requested, and those without an assigned
            // expert are then dropped.
            var data = DashboardData.Instance.GetQueueSessionDetailsWithTags(
                args.Ids, args.StartTime, args.EndTime, acceptedStates)
                .Where(sd => !string.IsNullOrEmpty(sd.expert))
                .ToList();

            var result = GridHelpers.BasicDetailsGrid(data);
            DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, data, result);
            return result;
        }
    }
}
