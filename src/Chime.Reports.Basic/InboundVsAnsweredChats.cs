/*
 * Draws four line series over time: inbound, answered, queue-unavailable and deflected sessions,
 * each counted per interval from session start times. It also drills down into any point. Global
 * and Queue share one builder. Interval boundaries come from ReportTimeUtilities for the range and
 * offset, and the four series and the label list all come from that single interval list, so they
 * line up by index. DrillDown loads every session in the clicked interval and then narrows the
 * rows in memory by the filter key carried in the link.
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
    public class InboundVsAnsweredChats : IQueueReport, IDrillDownReport
    {
        public bool StartOnly => false;
        public string Title => "Inbound vs Answered";
        public string ChartType => "scrollline2d";
        public ReportCategory Category => ReportCategory.BasicReport;

        public ChartBase Global(ReportParams p)
        {
            return GetInboundVsAnsweredChats(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            return GetInboundVsAnsweredChats(p);
        }

        private MultiSeriesChart GetInboundVsAnsweredChats(ReportParams p)
        {
            // Intervals is a sequence of start and end pairs; each pair becomes one point on every
            // series.
            var formatAndIntervals = ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);

            // Each of the four queries returns only start times, and the per-interval counting
            // below is done in memory.
            var inboundSessions = ReportData.Instance.GetInboundSessionStartTimes(p.QueueIds, p.StartTime, p.EndTime);
            var answeredSessions = ReportData.Instance.GetConnectedSessionStartTimes(p.QueueIds, p.StartTime, p.EndTime);
            var unavailableSessions = ReportData.Instance.GetQueueUnavailableSessionStartTimes(p.QueueIds, p.StartTime, p.EndTime);
            var deflectedSessions = ReportData.Instance.GetDeflectedSessionStartTimes(p.QueueIds, p.StartTime, p.EndTime);

            var queueIdStr = p.QueueIds.ConcatQueueIds();

            // Both interval bounds are inclusive, so a start time equal to either r.Item1 or
            // r.Item2 is counted. The inbound link uses the literal "Inbound" rather than a
            // Filters key, and DrillDown accepts it explicitly.
            var incomingData = formatAndIntervals.Intervals.Select(r => new { utc = r.Item1.ToString("O"), count = inboundSessions.Count(s => s >= r.Item1 && s <= r.Item2), link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2, "Inbound") }).ToArray();
            var answeredData = formatAndIntervals.Intervals.Select(r => new { utc = r.Item1.ToString("O"), count = answeredSessions.Count(s => s >= r.Item1 && s <= r.Item2), link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2, Filters.Answered) }).ToArray();
            var unavailableData = formatAndIntervals.Intervals.Select(r => new { utc = r.Item1.ToString("O"), count = unavailableSessions.Count(s => s >= r.Item1 && s <= r.Item2), link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2, Filters.QueueUnavailable) }).ToArray();
            var deflectedData = formatAndIntervals.Intervals.Select(r => new { utc = r.Item1.ToString("O"), count = deflectedSessions.Count(s => s >= r.Item1 && s <= r.Item2), link = this.DrilldownLink(queueIdStr, r.Item1, r.Item2, Filters.Deflected) }).ToArray();

            // Counts are formatted with the invariant culture so the number text does not change
            // with the server culture.
            var mcdata = new Dictionary<string, List<Tuple<string, string>>>()
            {
                { "Inbound Chats"          , incomingData.Select(kv => new Tuple<string, string>(kv.count.ToString(CultureInfo.InvariantCulture), kv.link)).ToList() },
                { "Answered Chats"         , answeredData.Select(kv => new Tuple<string, string>(kv.count.ToString(CultureInfo.InvariantCulture), kv.link)).ToList() },
                { "Queue Unavailable Chats", unavailableData.Select(kv => new Tuple<string, string>(kv.count.ToString(CultureInfo.InvariantCulture), kv.link)).ToList() },
                { "Deflected Chats"        , deflectedData.Select(kv => new Tuple<string, string>(kv.count.ToString(CultureInfo.InvariantCulture), kv.link)).ToList() }
            };

            var title = $"Incoming Chats Versus Answered Chats between {p.StartTimeFormatted} and {p.EndTimeFormatted}";
            // Labels are the interval starts passed through p.ConvertDate, so they follow the same
            // order as the series points.
            var labels = formatAndIntervals.Intervals.Select(r => p.ConvertDate(r.Item1, "O")).ToList();
            var chart = new MultiSeriesChart(ChartInfo.IntData(title), labels, mcdata) { LabelHeader = $"Date {p.Offset.DisplayName}" };
            return chart;
        }

        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);
            // The query uses the Total filter, so it returns all sessions in the interval. The
            // narrowing for each link kind happens below rather than in the query.
            var sessions = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, SessionStateFilter.Total);

            // Answered keeps any session that has a non-empty expert, rather than using the
            // AnsweredOrAdded filter. QueueUnavailable and Deflected compare the session's state
            // text with the key string. Inbound keeps every row, and any other key throws
            // ArgumentException.
            if (args.FilterParam == Filters.Answered)
                sessions = sessions.Where(sd => !string.IsNullOrEmpty(sd.expert)).ToList();
            else if (args.FilterParam == Filters.QueueUnavailable)
                sessions = sessions.Where(sd => sd.state == Filters.QueueUnavailable).ToList();
            else if (args.FilterParam == Filters.Deflected)
                sessions = sessions.Where(sd => sd.state == Filters.Deflected).ToList();
           else if (args.FilterParam != "Inbound")
                throw new ArgumentException("stat");

            // The rows are ordered by id so the grid shows them in a stable order.
            sessions = sessions.OrderBy(i => i.id).ToList();

            var grid = GridHelpers.BasicDetailsGrid(sessions);

            DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, sessions, grid);

            return grid;
        }
    }
}
