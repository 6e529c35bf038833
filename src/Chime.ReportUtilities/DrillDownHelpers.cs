/*
 * Builds detail grids for chart drill-downs. Each public method parses the argument string and
 * fetches session details for the queues and time range with a state filter. It may narrow the
 * results, then sorts them by id and builds a basic grid. When more than one queue id was given,
 * it adds a queue name column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using DataLayer.DTOs;

namespace Chime.ReportUtilities
{
    public static class DrillDownHelpers
    {
        public static GridResult ConnectedVsUnconnected(string parameters)
        {
            var args = new DrillDownArgs2(parameters);
            List<QueueSessionDetails> ret;
            // Only "Connected" and "Unconnected" are accepted; any other value throws
            // ArgumentException.
            switch (args.FilterParam)
            {
                case "Connected":
                    // Fetches sessions in every state and keeps those with a non-empty expert,
                    // instead of asking for a connected filter.
                    ret = DataLayer.DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids,args.StartTime, args.EndTime, DataLayer.SessionStateFilter.All).Where(i => !string.IsNullOrEmpty(i.expert)).ToList();
                    break;
                case "Unconnected":
                    const DataLayer.SessionStateFilter sessionStateFilter = DataLayer.SessionStateFilter.Unconnected;
                    ret = DataLayer.DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids,args.StartTime, args.EndTime, sessionStateFilter);
                    break;
                default:
                    throw new ArgumentException("stat");
            }

            // Sorting by id fixes the row order of the grid.
            ret = ret.OrderBy(i => i.id).ToList();
            var data = GridHelpers.BasicDetailsGrid(ret, false);
            AddQueueNameColumnForGlobals(args.QueueIds.Length, ret, data);
            return data;
        }

        /// <summary>
        /// Matches the agent text in FilterParam against each session's expert string.
        /// </summary>
        public static GridResult ByAgentSessions(string parameters, AgentAcceptanceFilter? filter = null)
        {
            var args = new DrillDownArgs2(parameters);
            var ret = DataLayer.DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, DataLayer.SessionStateFilter.All);
            // Without a filter, and for Total, any expert string containing the agent text
            // matches. For expert "Ann, Bob", agent "Ann" counts as Accepted and "Bob" counts as
            // Invited.
            if (filter != null)
                switch (filter.Value)
                {
                    case AgentAcceptanceFilter.Accepted:
                        ret = ret.Where(se => se.expert.StartsWith(args.FilterParam)).OrderBy(i => i.id).ToList();
                        break;

                    case AgentAcceptanceFilter.Invited:
                        // Invited requires the agent text to appear but not at the start, so no
                        // session counts as both Accepted and Invited.
                        ret = ret.Where(se => se.expert.Contains(args.FilterParam) && !se.expert.StartsWith(args.FilterParam)).OrderBy(i => i.id).ToList();
                        break;

                    case AgentAcceptanceFilter.Total:
                    default:
                        ret = ret.Where(se => se.expert.Contains(args.FilterParam)).OrderBy(i => i.id).ToList();
                        break;
                }
            else ret = ret.Where(se => se.expert.Contains(args.FilterParam)).OrderBy(i => i.id).ToList();

            var data = GridHelpers.BasicDetailsGrid(ret, false);
            AddQueueNameColumnForGlobals(args.QueueIds.Length, ret, data);
            return data;
        }

        /// <summary>
        /// Extension on the queue count; for one queue or none it does nothing. Otherwise it sets
        /// each session's QueueName from the name lookup keyed by QueueId and inserts the queue
        /// name label at position 2 of the grid's labels.
        /// </summary>
        public static void AddQueueNameColumnForGlobals(this int numQueues, IEnumerable<QueueSessionDetails> ret, GridResult data)
        {
            if (numQueues <= 1) return;

            // Names are fetched once per call, not once per session.
            var queueNames = DataLayer.QueueData.Instance.QueueNames();
            foreach (QueueSessionDetails item in ret)
                item.QueueName = queueNames[item.QueueId];

            data.labels.Insert(2, GridHelpers.QueueName);
        }

        public static GridResult Abandoned(string parameters)
        {
            // Uses the base parser, so only the queue ids and time range are read.
            var args = new DrillDownArgs(parameters);
            const DataLayer.SessionStateFilter sessionStateFilter = DataLayer.SessionStateFilter.Unconnected;

            // Returns unconnected sessions, the same filter as the Unconnected branch of
            // ConnectedVsUnconnected.
            var ret = DataLayer.DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, sessionStateFilter);
            ret = ret.OrderBy(i => i.id).ToList();
            var data = GridHelpers.BasicDetailsGrid(ret, false);
            AddQueueNameColumnForGlobals(args.QueueIds.Length, ret, data);
            return data;
        }

        public static GridResult Durations(string parameters)
        {
            var args = new DrillDownArgs(parameters);
            // Combines the connected and no-answer flags into one filter value.
            const DataLayer.SessionStateFilter sessionStateFilter = DataLayer.SessionStateFilter.Connected | DataLayer.SessionStateFilter.NoAnswer;

            var ret = DataLayer.DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, sessionStateFilter);
            ret = ret.OrderBy(i => i.id).ToList();
            var data = GridHelpers.BasicDetailsGrid(ret, false);
            AddQueueNameColumnForGlobals(args.QueueIds.Length, ret, data);
            return data;
        }

        public static GridResult InboundChats(string parameters)
        {
            var args = new DrillDownArgs(parameters);
            // No state filter applies, so every session in the range is listed.
            const DataLayer.SessionStateFilter sessionStateFilter = DataLayer.SessionStateFilter.All;

            var ret = DataLayer.DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, sessionStateFilter);
            ret = ret.OrderBy(i => i.id).ToList();
            var data = GridHelpers.BasicDetailsGrid(ret, false);
            AddQueueNameColumnForGlobals(args.QueueIds.Length, ret, data);
            return data;
        }
    }
}
