/*
 * Builds a two-series line chart of automatically deflected sessions per time interval, split into
 * conditional and forced deflections, and supplies the drill-down grid behind each point. Queue
 * and Global both delegate to the same private builder, so both views share one chart. The builder
 * loads deflected sessions in the date range, parses each session's metadata, keeps those flagged
 * AutoDeflected, and counts them per interval and reason. Each point carries a drilldown link
 * built from the queue ids, interval bounds and reason name. DrillDown reloads deflected sessions
 * and keeps those whose DeflectionReason equals its filter parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Chime.ReportUtilities;
using Chime.FusionCharts;
using static Chime.ReportUtilities.ReportExtensions;
using Chime.Enums;
using SessionState = Chime.Enums.SessionState;
using Chime.Utils;
using DataLayer;
using DataLayer.Data;
using DataLayer.DTOs;

namespace Chime.Reports.Performance
{
    public class AutomaticallyDeflectedOverTime : IQueueReport, IDrillDownReport, IGlobalReport
    {
        public string Title
        {
            get
            {
                return "Automatically Deflected Chats Over Time";
            }
        }

        public string ChartType
        {
            get
            {
                return "scrollline2d";
            }
        }

        public bool StartOnly
        {
            get { return false; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Performance; }
        }

        public ChartBase Queue(ReportParams p)
        {
            return GetAutomaticVsConditionalDeflections(p);
        }

        public ChartBase Global(ReportParams p)
        {
            return GetAutomaticVsConditionalDeflections(p);
        }

        private ChartBase GetAutomaticVsConditionalDeflections(
            ReportParams p)
        {
            var formatAndIntervals = ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);
            using (var db = DataExtensions.GetContext())
            {
                // Both time bounds are inclusive, and only sessions in the Deflected state are
                // kept; this part is built as a query on the data context.
                var query = db.Sessions.Where(s => p.QueueIds.Contains(s.QueueID) && s.SessionStartTime >= p.StartTime && s.SessionStartTime <= p.EndTime)
                    .Where(s => s.SeekerStatus == (int)SessionState.Deflected);

                // Only start time and metadata are fetched and materialized, because
                // SeekerDataDictionary is built from the metadata in memory, not in the query.
                var deflectedSessions = query.Select(s => new { s.SessionStartTime, s.MetaData }).ToList();
                // This sequence is not materialized, so every Count below enumerates it again and
                // rebuilds each SeekerDataDictionary, once per interval per series.
                var autoDeflected = deflectedSessions.Select(s => new { s.SessionStartTime, SeekerData = new SeekerDataDictionary(s.MetaData) })
                    .Where(s => s.SeekerData.Get<bool>("AutoDeflected"));
                var queueIdStr = p.QueueIds.ConcatQueueIds();
                // Each interval is counted with inclusive start and end, matching on the enum's
                // name string; for example, a session at exactly an interval's start with reason
                // Conditionally_Deflected adds 1 to that interval.
                var conditionalCounts = formatAndIntervals.Intervals.Select(
                    r => new
                    {
                        label = r.Item1.ToString("O"),
                        count = autoDeflected.Count(s => s.SessionStartTime >= r.Item1 && s.SessionStartTime <= r.Item2 && s.SeekerData.Get("DeflectionReason") == DeflectionReason.Conditionally_Deflected.ToString()),
                        link = ReportExtensions.DrilldownLink(this, queueIdStr, r.Item1, r.Item2, DeflectionReason.Conditionally_Deflected.ToString())
                    }).ToArray();

                var forcedCounts = formatAndIntervals.Intervals.Select(
                    r => new
                    {
                        label = r.Item1.ToString("O"),
                        count = autoDeflected.Count(s => s.SessionStartTime >= r.Item1 && s.SessionStartTime <= r.Item2 && s.SeekerData.Get("DeflectionReason") == DeflectionReason.Deflected.ToString()),
                        link = ReportExtensions.DrilldownLink(this, queueIdStr, r.Item1, r.Item2, DeflectionReason.Deflected.ToString())
                    }).ToArray();

                // Both lists have one entry per interval in the same order as the category labels
                // built below. Each tuple holds the invariant-culture count and its drilldown
                // link.
                var results = new Dictionary<string, List<Tuple<string, string>>>
                {
                    {"Conditionally Deflected", conditionalCounts.Select(kv => new Tuple<string, string>(kv.count.ToString(CultureInfo.InvariantCulture), kv.link)).ToList()},
                    {"Force Deflected", forcedCounts.Select(kv => new Tuple<string, string>(kv.count.ToString(CultureInfo.InvariantCulture), kv.link)).ToList()}
                };

                var title = Title + " between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;

                // Category labels go through p.ConvertDate, so the axis shows interval starts in
                // the report's offset.
                var chart = new MultiSeriesChart(ChartInfo.IntData(title), formatAndIntervals.Intervals.Select(r => p.ConvertDate(r.Item1, "O")).ToList(), results)
                {
                    LabelHeader = "Date " + p.Offset.DisplayName
                };

                return chart;
            }
        }

        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);
            var states = SessionStateFilter.Deflected;
            var sessions = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, states);


            var reasonFilter = args.FilterParam;
            // The filter value "na" is turned into an empty string, so it selects sessions whose
            // DeflectionReason value is empty.
            if(reasonFilter == "na"){
                reasonFilter = string.Empty;
            }
            // The reason is matched as an exact string against the filter parameter.
            sessions = sessions.Where(s => s.SeekerData.Get("DeflectionReason") == reasonFilter).ToList();
            var grid = GridHelpers.DeflectedGrid(sessions, false, null);
            // The queue id count is passed so the helper can decide whether to add a queue name
            // column.
            DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, sessions, grid);

            return grid;
        }
    }
}
