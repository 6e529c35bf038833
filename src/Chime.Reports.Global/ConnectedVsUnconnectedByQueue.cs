/*
 * Compares connected and abandoned chat counts per queue over the whole report range as a
 * two-series column chart. Both query results are sorted by queue id. When both return the same
 * queues, the nth count of each series therefore lines up with the nth queue name, which is taken
 * from the connected results.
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
    public class ConnectedVsUnconnectedByQueue : IGlobalReport, IDrillDownReport 
    {
        public bool StartOnly
        {
            get { return false; }
        }

        public string Title 
        {
            get { return "Connected vs Unconnected by Queue"; }
        }

        public string ChartType 
        { 
            get { return "scrollcolumn2d"; } 
        }

        public ChartBase Global(ReportParams p)
        {
            var conns = ReportData.Instance
                .GetQueueConnectedCounts(p.QueueIds, p.StartTime, p.EndTime)
                .OrderBy(c => c.QueueId)
                .ToList();
            // This is left unmaterialised and is enumerated when the Unconnected series is built.
            var abds = ReportData.Instance
                .GetQueueAbandonedCounts(p.QueueIds, p.StartTime, p.EndTime)
                .OrderBy(c => c.QueueId);

            var chartInfo = ChartInfo.IntData("Connected vs Not Connected by Queue between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted);
            var queues = conns.Select(s => s.QueueName);
            // Each column links to a drill-down for its single queue over the full report range,
            // tagged Connected or Unconnected.
            var data = new Dictionary<string, List<Tuple<string, string>>>()
            {
                { "Connected", conns.Select(s => new Tuple<string, string>(s.Count.ToString(CultureInfo.InvariantCulture),
                   this.DrilldownLink(s.QueueId.ToString(), p.StartTime, p.EndTime, "Connected"))).ToList() },
                { "Unconnected", abds.Select(s => new Tuple<string, string>(s.Count.ToString(CultureInfo.InvariantCulture),
                   this.DrilldownLink(s.QueueId.ToString(), p.StartTime, p.EndTime, "Unconnected"))).ToList() },
            };
            // Labels here are queue names rather than interval times, and the label column header
            // is "Queue".
            return new MultiSeriesChart(chartInfo, queues, data)
            {
                LeaveLabelsAlone = true,
                LabelHeader = "Queue"
            };
        }

        public GridResult DrillDown(string parameters)
        {
            return DrillDownHelpers.ConnectedVsUnconnected(parameters);
        }
    }
}
