/*
 * Builds a scrolling column chart of conversation counts per guest over the selected queues and
 * time range, with one series per session outcome, and answers drill-down requests from its
 * points. Global and Queue both call the same builder, so the only scope is whatever queue ids
 * arrive in the report parameters. Each point gets a drill-down link made from the queue ids, time
 * range, session state and guest key. DrillDown parses such a link, fetches session details for
 * that state and keeps only the rows for the named guest.
 */
using Chime.Enums;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs.Report;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Chime.Reports.Basic
{
    public class ConversationsBySeeker : IQueueReport, IDrillDownReport
    {
        public bool StartOnly => false;
        public string Title => "Conversations by Guest";
        public string ChartType => "scrollcolumn2d";
        public ReportCategory Category => ReportCategory.BasicReport;

        public ChartBase Global(ReportParams p)
        {
            return GetConversationsBySeeker(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            return GetConversationsBySeeker(p);
        }

        private MultiSeriesChart GetConversationsBySeeker(ReportParams p)
        {
            // Guests are sorted by the descending sum of Connected, Dropped, TimedOut, RolledOver
            // and Completed, with ties broken by guest key. QueueUnavailable is not part of that
            // sum. For example, a guest with 3 connected and 1 dropped (sum 4) comes before a
            // guest with 2 completed (sum 2). ToList fixes the order, so every series below reads
            // the guests in the same sequence.
            var kvs = ReportData.Instance.GetSeekerConnectedCounts(p.QueueIds, p.StartTime, p.EndTime).OrderByDescending(kv => kv.Value.Connected + kv.Value.Dropped + kv.Value.TimedOut + kv.Value.RolledOver + kv.Value.Completed).ThenBy(kv => kv.Key).ToList();
            var queueIdStr = p.QueueIds.ConcatQueueIds();
            var catlabels = kvs.Select(kv => kv.Key);
            // Every series projects from the same ordered list, so its Nth entry lines up with the
            // Nth category label. Each entry pairs the count text with a link for that guest and
            // state.
            var mcdata = new Dictionary<string, List<Tuple<string, string>>>()
            {
                { "Connected Chats",          kvs.Select(kv => new Tuple<string, string>(kv.Value.Connected.ToString()              , this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, SessionState.Connected    , kv.Key))).ToList() },
                { "Dropped Chats",            kvs.Select(kv => new Tuple<string, string>(kv.Value.Dropped.ToString()                , this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, SessionState.Dropped      , kv.Key))).ToList() },
                { "Timed-out Chats",          kvs.Select(kv => new Tuple<string, string>(kv.Value.TimedOut.ToString()               , this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, SessionState.TimedOut     , kv.Key))).ToList() },
                { "Rolled-over Chats",        kvs.Select(kv => new Tuple<string, string>(kv.Value.RolledOver.ToString()             , this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, SessionState.RolledOver   , kv.Key))).ToList() },
                { "Queue Unavailable Chats",  kvs.Select(kv => new Tuple<string, string>(kv.Value.QueueUnavailable.ToString()       , this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, SessionState.QueueUnavailable, kv.Key))).ToList() },
                { "Completed Chats",          kvs.Select(kv => new Tuple<string, string>(kv.Value.Completed.ToString()              , this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, SessionState.Completed    , kv.Key))).ToList() },
            };

            return new MultiSeriesChart(new ChartInfo($"Conversations by Guest between {p.StartTimeFormatted} and {p.EndTimeFormatted}", "", "Chats", 1) { Decimals = 0, LegendPosition = "RIGHT", RotateLabels = 0 }, catlabels, mcdata) { LeaveLabelsAlone = true, LabelHeader = "Guest" };
        }

        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs3(parameters);
            // The link's state is turned into a filter by name, so a SessionState value only works
            // here if SessionStateFilter has a member with the same name; otherwise Enum.Parse
            // throws. For example, SessionState.Dropped becomes "Dropped", which parses to
            // SessionStateFilter.Dropped.
            var ssf = (SessionStateFilter) Enum.Parse(typeof(SessionStateFilter), args.SeekerState.ToString());
            var sessions = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, ssf);

            // The guest name must equal the guest key from the link exactly, using ordinary
            // case-sensitive string equality.
            sessions = sessions.Where(sd => sd.seekerName == args.FilterParam).ToList();
            // The rows are ordered by id so the grid shows them in a stable order.
            sessions = sessions.OrderBy(i => i.id).ToList();

            var grid = GridHelpers.BasicDetailsGrid(sessions);

            DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, sessions, grid);

            return grid;
        }
    }
}
