/*
 * Builds a two-series column chart comparing, per time interval, chats that connected with chats
 * that were abandoned across the selected queues. Both series are projected from the same interval
 * list, so entry n of each refers to the same interval. The category labels come from the
 * unconnected series alone. Each column's link carries a Connected or Unconnected tag for the
 * shared drill-down helper.
 */
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

namespace Chime.Reports.Global
{
    public class ConnectedVsUnconnected : IGlobalReport, IDrillDownReport 
    {
        public bool StartOnly
        {
            get { return false; }
        }

        public string Title 
        { 
            get { return "Connected vs Unconnected"; } 
        }

        public string ChartType 
        { 
            get { return "scrollcolumn2d"; } 
        }

        public ChartBase Global(ReportParams p)
        {
            var intervalInfo = Chime.Utils.ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);
            var queueIdStr = p.QueueIds.ConcatQueueIds();

            var conns = ReportData.Instance.GetConnectedSessionStartTimes(p.QueueIds, p.StartTime, p.EndTime);
            // Counts connected session start times in each interval, with both bounds inclusive.
            var conn = intervalInfo.Intervals.Select(r => new
            {
                label = r.Item1.ToString("O"),
                
                data = conns.Count(sessionStart => sessionStart >= r.Item1 && sessionStart <= r.Item2),
                link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2, "Connected")
            }).ToArray();
            
            var abandons = ReportData.Instance.GetAbandonedSessionStartTimes(p.QueueIds, p.StartTime, p.EndTime);
            var abd = intervalInfo.Intervals.Select(r => new
            {
                label = p.IsCsv == true ? p.ConvertDate(r.Item1, "O") : r.Item1.ToString("O"),

                data = abandons.Count(sessionStart => sessionStart >= r.Item1 && sessionStart <= r.Item2),
                link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2, "Unconnected")
            }).ToArray();

            var chartInfo = ChartInfo.IntData("Connected vs Unconnected Over Time between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted);

            var dates = abd.Select(sd => sd.label).ToList();
            // The keys become the series names. Each list holds the count as an invariant-culture
            // string paired with its drill-down link, one entry per interval.
            var data = new Dictionary<string, List<Tuple<string, string>>>()
            {
                { "Connected", conn.Select(sd => new Tuple<string, string>(sd.data.ToString(CultureInfo.InvariantCulture), sd.link)).ToList() },
                { "Unconnected", abd.Select(sd => new Tuple<string, string>(sd.data.ToString(CultureInfo.InvariantCulture), sd.link)).ToList() },
            };

            // The label header names the time zone of the dates.
            return new MultiSeriesChart(chartInfo, dates, data)
            {
                LabelHeader = "Date " + p.Offset.DisplayName
            };
        }

        public GridResult DrillDown(string parameters)
        {
            return DrillDownHelpers.ConnectedVsUnconnected(parameters);
        }
    }
}
