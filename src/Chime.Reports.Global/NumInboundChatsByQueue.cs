/*
 * Shows inbound chat counts per queue over the report range as a single-series column chart. Each
 * column links to the inbound-chat drill-down for that queue.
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
    public class NumInboundChatsByQueue : IGlobalReport, IDrillDownReport 
    {
        public bool StartOnly
        {
            get { return false; }
        }

        public string Title 
        {
            get { return "Inbound Chats by Queue"; }
        }

        public string ChartType 
        { 
            get { return "scrollcolumn2d"; } 
        }

        public ChartBase Global(ReportParams p)
        {
            var data = ReportData.Instance.GetQueueInboundCounts(p.QueueIds, p.StartTime, p.EndTime);
            var chartInfo = ChartInfo.IntData("Inbound Chats by Queue between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted);
            // Queue names and counts come from the same result in the same order, so category and
            // value positions match. No sorting is applied, so the data layer's order is kept.
            var queues = data.Select(s => s.QueueName);
            var chatData = new Dictionary<string, List<Tuple<string, string>>>()
            {
                { "Inbound Chats", data.Select(s => new Tuple<string, string>(s.Count.ToString(CultureInfo.InvariantCulture),
                   this.DrilldownLink(s.QueueId.ToString(), p.StartTime, p.EndTime))).ToList() },
            };
            return new MultiSeriesChart(chartInfo, queues, chatData)
            {
                LeaveLabelsAlone = true,
                LabelHeader = "Queue"
            };
        }

        public GridResult DrillDown(string parameters)
        {
            return DrillDownHelpers.InboundChats(parameters);
        }
    }
}
