/*
 * Totals the connected time of chats per queue over the report range and plots one column per
 * queue in seconds. Each column links to a duration drill-down for that queue.
 */
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

namespace Chime.Reports.Global
{
    public class TotalChatDurationByQueue : IGlobalReport, IDrillDownReport 
    {
        public bool StartOnly
        {
            get { return false; }
        }

        public string Title 
        {
            get { return "Total Chat Duration by Queue"; }
        }

        public string ChartType 
        { 
            get { return "column3d"; } 
        }

        public ChartBase Global(ReportParams p)
        {
            var data = ReportData.Instance.GetByQueueChatDurationData(p.QueueIds, p.StartTime, p.EndTime);
            // Tuples compare by value, so Distinct leaves one entry per name and id pair. This
            // also keeps the dictionary Add below from meeting a duplicate key.
            var names = data.Select(d => new Tuple<string, int>(d.QueueName, d.QueueID)).Distinct();
            var val = new Dictionary<Tuple<string, int>, TimeSpan>();
            foreach (var name in names)
            {
               // Rows are matched by queue name, and a missing connected time counts as zero.
               var connectedTimes = data.Where(ts => ts.QueueName == name.Item1).Select(times => times.ConnectedTime.GetValueOrDefault()).ToList();
               var connected = ReportTimeUtilities.SumTimeSpan(connectedTimes);
               val.Add(name, connected);
            }

            var chartinfo = ChartInfo.TimeScaled("Total Chat Duration in All Queues between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted);
            // The label is the queue name and the value is the total in seconds; 5 minutes plus 90
            // seconds plots as 390.
            var graph = val.Select(kv => new ChartData(kv.Key.Item1, kv.Value.TotalSeconds.ToString(CultureInfo.InvariantCulture), 
                this.DrilldownLink(kv.Key.Item2.ToString(), p.StartTime, p.EndTime))).ToArray();
            // Queue names are the labels here, not times.
            var chart = new Chart(chartinfo, graph) { LeaveLabelsAlone = true };

            if (p.IsCsv)
            {
                chart.CsvHeadings.Add("Queue Name");
                chart.CsvHeadings.Add("Total Chat Duration (seconds)");
            }
            return chart;
        }

        public GridResult DrillDown(string parameters)
        {
            return DrillDownHelpers.Durations(parameters);
        }
    }
}
