/*
 * Plots one line of inbound session counts per time interval and passes drill-down requests to
 * DrillDownHelpers.InboundChats. Global and Queue produce the same chart. Intervals come from
 * ReportTimeUtilities for the range and offset. Each point counts start times within the
 * interval's inclusive bounds and carries a link built from the queue ids and interval bounds,
 * without a filter key.
 */
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Chime.Reports.Basic
{
    public class NumInboundChats : IQueueReport, IDrillDownReport
    {
        public bool StartOnly => false;
        public string Title => "Number of Inbound Chats";
        public string ChartType => "scrollline2d";
        public ReportCategory Category => ReportCategory.BasicReport;

        public ChartBase Global(ReportParams p)
        {
            return GetNumInboundChats(p);
        }
        public ChartBase Queue(ReportParams p)
        {
            return GetNumInboundChats(p);
        }

        private MultiSeriesChart GetNumInboundChats(ReportParams p)
        {
            var formatAndIntervals = ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);

            var queueIdStr = p.QueueIds.ConcatQueueIds();

            var sessionStartTimes = ReportData.Instance.GetInboundSessionStartTimes(p.QueueIds, p.StartTime, p.EndTime);

            // Building the label, count and link in one projection keeps the category labels and
            // values aligned by index. For example, a start time exactly at r.Item1 or at r.Item2
            // is counted in that interval.
            var kvs = formatAndIntervals.Intervals.Select(r => new { label = p.ConvertDate(r.Item1, "O"), count = sessionStartTimes.Count(s => s >= r.Item1 && s <= r.Item2), link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2) }).ToArray();

            var title = $"Incoming Chats between {p.StartTimeFormatted} and {p.EndTimeFormatted}";
            var mcdata = new Dictionary<string, List<Tuple<string, string>>>()
            {
                { "Inbound Chats" , kvs.Select(kv => new Tuple<string, string>(kv.count.ToString(CultureInfo.InvariantCulture), kv.link)).ToList() }
            };
            return new MultiSeriesChart(ChartInfo.IntData(title),
                                        kvs.Select(kv => kv.label),
                                        mcdata) { LabelHeader = $"Date {p.Offset.DisplayName}" };
        }

        public GridResult DrillDown(string parameters)
        {
            // All parsing, querying and grid building is done by the shared helper. The links from
            // this chart carry no filter key, so no in-class narrowing like InboundVsAnsweredChats
            // applies here.
            return DrillDownHelpers.InboundChats(parameters);
        }
    }
}
