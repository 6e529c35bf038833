/*
 * Produces the chat statistics chart, where each queue's traffic counts, acceptance rate and ASA
 * each become a series and every value links to a drill-down filtered by that statistic. Data
 * access goes through IConsolidatedQueueStatsData, so a caller can supply its own source through
 * the second constructor. The default constructor uses ConsolidatedQueueStatsData, which forwards
 * to the ReportData and DashboardData instances. The global view appends an "All Queues" group
 * with totals over every queue. A drill-down validates its filter token and returns the matching
 * session details as a grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;

namespace Chime.Reports.Basic
{
    /// <summary>
    /// Data source the report reads from: per-queue traffic stats for a time range, and session
    /// details for a list of queue ids, optionally narrowed by a session-state filter.
    /// </summary>
    public interface IConsolidatedQueueStatsData
    {
        QueueTrafficStats GetQueueTrafficStatsFor(int queueId, DateTime startTime, DateTime endTime);

        List<QueueSessionDetails> GetQueueSessionDetailsWithTags(List<int> queueIds, DateTime startDate, DateTime endDate,
            SessionStateFilter filter = SessionStateFilter.Any);

    }

    /// <summary>
    /// Default source, where each method passes its arguments unchanged to a singleton instance.
    /// </summary>
    public class ConsolidatedQueueStatsData : IConsolidatedQueueStatsData
    {
        public QueueTrafficStats GetQueueTrafficStatsFor(int queueId, DateTime startTime, DateTime endTime)
        {
            return ReportData.Instance.GetQueueTrafficStatsFor(queueId, startTime, endTime);
        }

        public List<QueueSessionDetails> GetQueueSessionDetailsWithTags(List<int> queueIds, DateTime startDate,
            DateTime endDate, SessionStateFilter filter = SessionStateFilter.Any)
        {
            return DashboardData.Instance.GetQueueSessionDetailsWithTags(queueIds, startDate, endDate, filter);
        }
    }

    public class ConsolidatedQueueStats : IQueueReport, IGlobalReport, IDrillDownReport
    {
        private readonly IConsolidatedQueueStatsData _data;

        public bool StartOnly => false;
        public string Title => "Chat Statistics";
        public string ChartType => "mscolumn3d";
        public ReportCategory Category => ReportCategory.Basic;

        public ConsolidatedQueueStats()
        {
            _data = new ConsolidatedQueueStatsData();
        }

        /// <summary>
        /// Lets the report read from any data source; the argument is stored as given.
        /// </summary>
        public ConsolidatedQueueStats(IConsolidatedQueueStatsData data)
        {
            _data = data;
        }

        public ChartBase Global(ReportParams p)
        {
            var serieses = CreateStatsDictionary();
            var queues = new List<string>();
            // Running sum of each queue's ASA multiplied by its answered count, used after the
            // loop to weight the overall ASA by answered chats.
            var weightedASA = 0d;
            var all = new QueueTrafficStats();
            foreach (var queueId in p.QueueIds)
            {
                var stats = _data.GetQueueTrafficStatsFor(queueId, p.StartTime, p.EndTime);
                all += stats;
                weightedASA += stats.ASA * stats.Answered;
                // Queue names and AddStats calls are appended in the same order, so the n-th label
                // lines up with the n-th value in every series.
                queues.Add(stats.QueueName);
                AddStats(serieses, stats, queueId.ToString(), p.StartTime, p.EndTime);
            }


            var queueIdStr = p.QueueIds.ConcatQueueIds();
            // Replaces the ASA left by the summation with the answered-weighted mean, or 0 when
            // nothing was answered. Example: an ASA of 10 over 4 answered and 20 over 1 answered
            // gives (40 + 20) / 5 = 12.
            all.ASA = (all.Answered > 0) ? weightedASA / all.Answered : 0;
            queues.Add("All Queues");
            // The totals group is always the last label, and its links drill into all the queue
            // ids joined together.
            AddStats(serieses, all, queueIdStr, p.StartTime, p.EndTime);
            var chart = new MultiSeriesChart(new ChartInfo(Title + " between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted), queues, serieses);
            chart.LeaveLabelsAlone = true;
            chart.LabelHeader = "Queue";
            return chart;
        }

        public ChartBase Queue(ReportParams p)
        {
            // A single queue gives a chart with one label, the queue's name, and one value per
            // statistic.
            var stats = _data.GetQueueTrafficStatsFor(p.QueueId, p.StartTime, p.EndTime);
            var serieses = CreateStatsDictionary();
            AddStats(serieses, stats, p.QueueId.ToString(), p.StartTime, p.EndTime);
            var chart = new MultiSeriesChart(
                new ChartInfo(Title + " for " + stats.QueueName + " between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted),
                new[] {stats.QueueName}, serieses);
            chart.LeaveLabelsAlone = true;
            chart.LabelHeader = "Queue";
            return chart;
        }

        /// <summary>
        /// Creates one empty series per statistic, keyed by its display label. AddStats appends
        /// exactly one value to each series per call, so all series stay the same length.
        /// </summary>
        private static Dictionary<string, List<Tuple<string, string>>> CreateStatsDictionary()
        {
            return new Dictionary<string, List<Tuple<string, string>>>
            {
                [Labels.Dropped] = new List<Tuple<string, string>>(),
                [Labels.TimedOut] = new List<Tuple<string, string>>(),
                [Labels.Answered] = new List<Tuple<string, string>>(),
                [Labels.Disconnected] = new List<Tuple<string, string>>(),
                [Labels.Waiting] = new List<Tuple<string, string>>(),
                [Labels.QueueUnavailable] = new List<Tuple<string, string>>(),
                [Labels.RolledOver] = new List<Tuple<string, string>>(),
                [Labels.Deflected] = new List<Tuple<string, string>>(),
                [Labels.Total] = new List<Tuple<string, string>>(),
                [Labels.AcceptanceRate] = new List<Tuple<string, string>>(),
                [Labels.ASA] = new List<Tuple<string, string>>(),
            };
        }

        
        /// <summary>
        /// Each value is paired with a link carrying the queue id or ids, the time range and a
        /// filter token. For some statistics the token is the display label, and for others it is a
        /// separate literal such as "QueueUnavailable" or "ASA". Counts use the current culture's
        /// formatting, the acceptance ratio is shown as a percentage with two decimals (0.8523
        /// gives 85.23 percent), and ASA is shown with one decimal.
        /// </summary>
        private void AddStats(IReadOnlyDictionary<string, List<Tuple<string, string>>> data, QueueTrafficStats stats, string queueId, DateTime startTime, DateTime endTime)
        {
            data[Labels.Dropped].Add(new Tuple<string, string>(stats.Dropped.ToString(), this.DrilldownLink( queueId, startTime, endTime, Labels.Dropped)));
            data[Labels.TimedOut].Add(new Tuple<string, string>( stats.TimedOut.ToString(), this.DrilldownLink( queueId, startTime, endTime, Labels.TimedOut)));
            data[Labels.Answered].Add(new Tuple<string, string>( stats.Answered.ToString(), this.DrilldownLink( queueId, startTime, endTime, Labels.Answered)));
            data[Labels.Disconnected].Add(new Tuple<string, string>( stats.Disconnected.ToString(), this.DrilldownLink( queueId, startTime, endTime, Labels.Disconnected)));
            data[Labels.Waiting].Add(new Tuple<string, string>( stats.Waiting.ToString(), this.DrilldownLink( queueId, startTime, endTime, Labels.Waiting)));
            data[Labels.QueueUnavailable].Add(new Tuple<string, string>( stats.QueueUnavailable.ToString(), this.DrilldownLink( queueId, startTime, endTime, "QueueUnavailable")));
            data[Labels.RolledOver].Add(new Tuple<string, string>( stats.RolledOver.ToString(), this.DrilldownLink( queueId, startTime, endTime, "RolledOver")));
            data[Labels.Deflected].Add(new Tuple<string, string>( stats.Deflected.ToString(), this.DrilldownLink( queueId, startTime, endTime, Labels.Deflected)));
            data[Labels.Total].Add(new Tuple<string, string>( stats.Total.ToString(), this.DrilldownLink( queueId, startTime, endTime, Labels.Total)));
            data[Labels.AcceptanceRate].Add(new Tuple<string, string>( stats.AcceptanceRatio.ToString("P2"), this.DrilldownLink( queueId, startTime, endTime, "AcceptanceRate")));
            data[Labels.ASA].Add(new Tuple<string, string>( stats.ASA.ToString("F1"), this.DrilldownLink( queueId, startTime, endTime, "ASA")));
        }

        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);
            // An unknown filter token is rejected with an ArgumentException before the filter map
            // is indexed.
            if (!Filters.IsValidFilter(args.FilterParam))
            {
                throw new ArgumentException("Invalid filter: " + args.FilterParam, nameof(parameters));
            }

            var sessionStateFilter = Filters.FilterMap[args.FilterParam];
            var deets = _data.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, sessionStateFilter);
            // Results are ordered by session id before the grid is built.
            deets = deets.OrderBy(i => i.id).ToList();

            var gr = GridHelpers.BasicDetailsGrid(deets);
            DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, deets, gr);

            return gr;
        }

        /// <summary>
        /// Display labels that serve both as series names and as the dictionary keys for each
        /// statistic.
        /// </summary>
        private static class Labels
        {
            public const string Answered = "Answered";
            public const string Deflected = "Deflected";
            public const string Disconnected = "Disconnected";
            public const string Dropped = "Dropped";
            public const string QueueUnavailable = "Queue Unavailable";
            public const string TimedOut = "TimedOut";
            public const string Waiting = "Waiting";
            public const string RolledOver = "Rolled Over";
            public const string Total = "Total";
            public const string AcceptanceRate = "Acceptance Rate (%)";
            public const string ASA = "ASA (sec)";
        }
    }
}
