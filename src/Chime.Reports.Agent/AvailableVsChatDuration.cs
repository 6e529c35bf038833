/*
 * Builds a one-day, per-agent column chart that compares time in the Available presence state with
 * time connected in chat sessions, and serves the drill-down grids behind its columns. Queue turns
 * each agent's presence log into back-to-back spans clipped to the day, then adds up the Available
 * spans and the connected time of that agent's sessions. Available columns link with a
 * pipe-separated filter ending in "|presence", which DrillDown parses to list that agent's
 * presence spans in local time. In-Chat columns link by display name only and go to the
 * accepted-session grid.
 */
namespace Chime.Reports.Agent
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using DataLayer;
    using DataLayer.DTOs;
    using DataLayer.DTOs.Dashboard;
    using FusionCharts;
    using ReportUtilities;
    using Utils;

    public class AvailableVsChatDuration : IQueueReport, IDrillDownReport
    {
        private readonly IAgentAvailabilityData _data;

        public string Title => "Available Time vs In-Chat Time by Agent";
        public string ChartType => "mscolumn2d";
        public bool StartOnly => true;
        public ReportUtilities.ReportCategory Category => ReportUtilities.ReportCategory.Activity;

        public AvailableVsChatDuration()
            : this(null)
        {
        }

        /// <summary>
        /// The caller can supply the availability source here; null, which the public constructor
        /// passes, falls back to the DashboardData singleton.
        /// </summary>
        internal AvailableVsChatDuration(IAgentAvailabilityData data)
        {
            _data = data ?? DashboardData.Instance;
        }

        public ChartBase Queue(ReportParams p)
        {
            var agents = _data.GetAgentsInQueue(p.QueueId);

            // The report ignores p.EndTime and covers one day from StartTime; the cap keeps
            // today's last span from running into the future.
            var endTime = p.StartTime.AddDays(1);
            if (endTime > DateTime.UtcNow)
            {
                // If we are viewing today, then set the end time to now
                endTime = DateTime.UtcNow;
            }
            var presences = _data.PresenceHistoryForAgents(p.QueueId, agents, p.StartTime, endTime);

            // Sessions are fetched once for all of p.QueueIds and filtered per agent below, while
            // presence uses the single p.QueueId.
            var allSessions = DashboardData.Instance.GetQueueSessionDetails(p.QueueIds, p.StartTime, endTime,
                SessionStateFilter.All);

            var data = new Dictionary<DataLayer.DTOs.Dashboard.Agent, AgentTimes>();
            foreach (var id in agents.Keys)
            {
                var spans = new List<PresenceSpan>();
                var log = presences[id];
                // Entries up to a day before StartTime are kept so the state held when the day
                // began carries in, moved to StartTime. With several pre-start entries, all but
                // the latest become zero-length spans. Example: Available at start-3h, Away at
                // start-1h, Available at start+2h gives Available [start,start), Away
                // [start,start+2h), Available [start+2h,end).
                foreach (var item in log.OrderBy(h => h.Timestamp).ToList().Where(h => h.Timestamp > p.StartTime.AddDays(-1)))
                {
                    var a = new PresenceSpan { State = item.IMPresenceStr, StartTime = item.Timestamp < p.StartTime ? p.StartTime : item.Timestamp };
                    spans.Add(a);
                }
                // Each span ends where the next begins, so the spans tile the day without gaps.
                for (var i = 0; i < spans.Count - 1; i++)
                {
                    if (spans[i].StartTime < p.StartTime)
                    {
                        spans[i].StartTime = p.StartTime;
                    }
                    spans[i].EndTime = spans[i + 1].StartTime;
                }
                // The last state lasts to endTime; an agent with no entries in the window gets no
                // spans and zero available time.
                var last = spans.LastOrDefault();
                if (last != null)
                {
                    last.EndTime = endTime;
                }

                var agentSessions = allSessions.Where(s => s.ExpertID == id);

                data[agents[id]] =
                new AgentTimes
                {
                    ConnectedTime =
                            TimeSpan.FromSeconds(agentSessions.Sum(s => s.ConnectedTime.TotalSeconds)),
                    AvailableTime =
                            TimeSpan.FromSeconds(
                                spans.Where(a => a.State == "Available").Sum(a => a.Duration.TotalSeconds))
                };
            }

            var title = Title + " on " + ReportTimeUtilities.FormatDateTimeWithOffset(p.StartTime, p.Offset, "MMM dd yyyy");

            var categories = new List<string>();
            var dictionary = new Dictionary<string, List<Tuple<string, string>>>
            {
                ["Available Time"] = new List<Tuple<string, string>>(),
                ["In-Chat Time"] = new List<Tuple<string, string>>()
            };
            // Labels and both series are appended in the same pass, so the Nth label matches the
            // Nth value of each series.
            foreach (var item in data)
            {
                categories.Add(item.Key.DisplayName);
                // Seconds are truncated to whole numbers. The filter packs display name, expert id
                // and the UTC offset in minutes at StartTime, for example "Name|42|-300|presence",
                // and DrillDown reads the fields back in that order.
                dictionary["Available Time"].Add(new Tuple<string, string>(((int)item.Value.AvailableTime.TotalSeconds).ToString(CultureInfo.InvariantCulture), 
                    this.DrilldownLink(p.QueueId.ToString(), p.StartTime, endTime, $"{item.Key.DisplayName}|{item.Key.ExpertId}|{p.Offset.GetUtcOffset(p.StartTime).TotalMinutes}|presence")
                    ));
                dictionary["In-Chat Time"].Add(new Tuple<string, string>(((int)item.Value.ConnectedTime.TotalSeconds).ToString(CultureInfo.InvariantCulture), 
                    this.DrilldownLink(p.QueueId.ToString(), p.StartTime, endTime, item.Key.DisplayName)
                    ));
            }
            return new MultiSeriesChart(ChartInfo.TimeScaled(title), categories, dictionary) { LeaveLabelsAlone = true, LabelHeader = "Agent" };
        }

        public GridResult DrillDown(string parameters)
        {
            // Only links from the Available Time series carry this suffix; every other drill-down
            // is a session list.
            if (parameters.EndsWith("|presence"))
            {
                var args = new DrillDownArgs2(parameters);
                var parts = args.FilterParam.Split('|');
                var name = parts[0];
                var expertid = int.Parse(parts[1]);
                var offset = int.Parse(parts[2]);
                var queueid = int.Parse(args.QueueIds.FirstOrDefault() ?? "0");
                // Unlike Queue, this grid lists every presence state, not just Available.
                var log = DashboardData.Instance.AvailabilityHistoryForAgentInQueue(queueid, expertid, args.StartTime, args.EndTime);

                var spans = new List<PresenceSpan>();

                var timestamps = log.OrderBy(h => h.Timestamp).ToList();
                // With no entry newer than a day before StartTime the grid stays empty, which also
                // keeps Last() below from running on an empty list.
                if (timestamps.Any(h => h.Timestamp > args.StartTime.AddDays(-1)))
                {
                    foreach (var item in timestamps.Where(h => h.Timestamp > args.StartTime.AddDays(-1)))
                    {
                        if (item.Timestamp < args.StartTime)
                        {
                            item.Timestamp = args.StartTime;
                        }
                        // Times are shifted by the offset for display: 14:00 UTC with offset -300
                        // shows as 09:00 AM.
                        var a = new PresenceSpan
                        {
                            Agent = name,
                            State = item.IMPresenceStr,
                            StartTime = item.Timestamp.AddMinutes(offset)
                        };
                        spans.Add(a);
                    }
                    for (var i = 0; i < spans.Count - 1; i++)
                    {
                        spans[i].EndTime = spans[i + 1].StartTime;
                    }
                    spans.Last().EndTime = args.EndTime.AddMinutes(offset);
                }
                var labels = new GridLabel[]
                {
                    new GridLabel("Agent", "Agent"),
                    new GridLabel("State", "State"),
                    new GridLabel("Start Time", "StartTime"),
                    new GridLabel("End Time", "EndTime"),
                    new GridLabel("Duration", "Duration"),
                };
                // Duration shows total hours, which can pass 24, padded to two digits, then
                // minutes and seconds: 26 h 5 min 3 s becomes 26:05:03.
                return GridHelpers.CustomGrid(spans.Select(d => new { d.Agent, d.State, StartTime = d.StartTime.ToString("hh:mm:ss tt"), EndTime = d.EndTime.ToString("hh:mm:ss tt"), Duration = ((int)d.Duration.TotalHours).ToString("00") + d.Duration.ToString(@"\:mm\:ss") }).ToList(), labels);
            }
            // In-Chat links land here and list the agent's accepted sessions.
            return DrillDownHelpers.ByAgentSessions(parameters, AgentAcceptanceFilter.Accepted);
        }

        private class PresenceSpan
        {
            public string Agent, State;
            public DateTime StartTime, EndTime;
            public TimeSpan Duration => EndTime - StartTime;
        }

        private class AgentTimes
        {
            public TimeSpan AvailableTime, ConnectedTime;
        }
    }
}
