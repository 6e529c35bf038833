/*
 * Counts chat sessions that started in each time interval, split into Teams, web and bot chats,
 * and charts them as three column series over the same interval labels. Each column carries a
 * drill-down link encoding the queues, interval bounds and a chat-kind code; DrillDown reads that
 * code back to pick which session rows to show in a details grid. Global and per-queue reports
 * share one path.
 */
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Chime.Reports.Basic
{
    public class WebVsLyncInboundChats : IQueueReport, IGlobalReport, IDrillDownReport
    {
        public bool StartOnly => false;
        public string Title => "Web vs Teams vs Bot Chats";
        public string ChartType => "scrollcolumn2d";

        public ChartBase Global(ReportParams p) => GetWebVsImChats(p);
        public ReportCategory Category => ReportCategory.Basic;
        public ChartBase Queue(ReportParams p) => GetWebVsImChats(p);

        #region Helpers

        ChartBase GetWebVsImChats(ReportParams p)
        {
            // Interval boundaries and the label format are derived from the start, end and the
            // report's time zone.
            var fai = ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);

            string queueIdStr = p.QueueIds.ConcatQueueIds();
            var imChats = ReportData.Instance.GetImChatSessionStartTimes(p.QueueIds, p.StartTime, p.EndTime);
            var webChats = ReportData.Instance.GetWebchatSessionStartTimes(p.QueueIds, p.StartTime, p.EndTime);
            var botChats = ReportData.Instance.GetBotSessionStartTimes(p.QueueIds, p.StartTime, p.EndTime);

            // Each interval counts start times with both bounds inclusive, and the link records
            // the same bounds plus the code "im", "web" or "bot" that DrillDown switches on.
            var imKv = fai.Intervals.Select((r) => new { label = p.ConvertDate(r.Item1, "O"), count = imChats.Count(s => s >= r.Item1 && s <= r.Item2), link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2, "im") }).ToArray();
            var webKv = fai.Intervals.Select((r) => new { label = p.ConvertDate(r.Item1, "O"), count = webChats.Count(s => s >= r.Item1 && s <= r.Item2), link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2, "web") }).ToArray();
            var botKv = fai.Intervals.Select((r) => new { label = p.ConvertDate(r.Item1, "O"), count = botChats.Count(s => s >= r.Item1 && s <= r.Item2), link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2, "bot") }).ToArray();

            var title = "Web vs Teams vs Bot Chats between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;
            // Series names form the chart legend; each point pairs the count, as an
            // invariant-culture string, with its drill-down link.
            var dataSet = new Dictionary<string, List<Tuple<string, string>>>
            {
                { "Teams Chats", imKv.Select(kv => new Tuple<string, string>(kv.count.ToString(CultureInfo.InvariantCulture), kv.link)).ToList() },
                { "Web Chats",  webKv.Select(kv => new Tuple<string, string>(kv.count.ToString(CultureInfo.InvariantCulture), kv.link)).ToList() },
                { "Bot Chats",  botKv.Select(kv => new Tuple<string, string>(kv.count.ToString(CultureInfo.InvariantCulture), kv.link)).ToList() },
            };

            // Category labels come from the Teams series only; all three series are built from the
            // same intervals, so the labels line up.
            return new MultiSeriesChart(ChartInfo.IntData(title), imKv.Select(kv => kv.label), dataSet) { LabelHeader = "Date " + p.Offset.DisplayName };
        }

        #endregion

        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);

            List<QueueSessionDetails> details;
            // The filter code maps to the session ChatType: "im" to Teams, "web" to WebClient,
            // "bot" to Bot; any other code throws.
            switch (args.FilterParam)
            {
                case "im":
                    details = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime).Where(d => d.ChatType == "Teams").ToList();
                    break;

                case "web":
                    details = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime).Where(d => d.ChatType == "WebClient").ToList();
                    break;
                case "bot":
                    details = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime).Where(d => d.ChatType == "Bot").ToList();
                    break;
                default:
                    throw new ArgumentException("stat");
            }

            details = details.OrderBy(i => i.id).ToList();

            // Drill-down rows are sorted by id and rendered with the non-CSV grid and no time-zone
            // offset.
            var result = GridHelpers.BasicDetailsGrid(details, false, null);
            DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, details, result);
            return result;
        }
    }
}
