/*
 * Produces a grid of presence states for each agent in a queue, one row per state change, with
 * start, end and duration. Queue fetches the queue's agents and their presence logs. It orders
 * each agent's logs by time and turns them into consecutive spans. It then formats the spans with
 * the user's time offset, and the CSV export also puts that offset's name into the time headings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs.Dashboard;

namespace Chime.Reports.Agent
{
    /// <summary>
    /// This report includes the user selected 
    /// timeoffset in the headings of the export
    /// </summary>
    public class AgentPresenceHistory : IQueueReport
    {
        private readonly IAgentAvailabilityData _data;

        public string Title
        {
            get { return "Agent Presence History"; }
        }

        public string ChartType
        {
            get { return "extjsgrid"; }
        }

        public bool StartOnly
        {
            get { return false; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Agent; }
        }

        public AgentPresenceHistory()
            : this(null)
        {
        }

        /// <summary>
        /// Falls back to DashboardData.Instance when no data source is given; the public
        /// constructor always takes this path.
        /// </summary>
        internal AgentPresenceHistory(IAgentAvailabilityData data)
        {
            _data = data ?? DashboardData.Instance;
        }

        public ChartBase Queue(ReportParams p)
        {
            var agents = _data.GetAgentsInQueue(p.QueueId);
            var logs = _data.PresenceHistoryForAgents(p.QueueId, agents, p.StartTime, p.EndTime);
            var spans = new List<PresenceSpan>();
            foreach (var agent in agents.Values)
            {
                var agentSpans = new List<PresenceSpan>();
                var records = logs[agent.ExpertId].OrderBy(h=>h.Timestamp).ToList();
                // Only logs later than one day before the start are used, so a state that began
                // shortly before the range still appears; this check also keeps Last() below from
                // running on an empty list, which would throw.
                if (records.Any(h => h.Timestamp > p.StartTime.AddDays(-1)))
                {
                    foreach (var record in records.Where(h => h.Timestamp > p.StartTime.AddDays(-1)))
                    {
                        var span = new PresenceSpan
                                    {
                                        Agent = agent.DisplayName,
                                        State = record.IMPresenceStr,
                                        StartTime = record.Timestamp
                                    };
                        agentSpans.Add(span);
                    }
                    // Each span ends where the next one starts, and the final span is cut at the
                    // report end; e.g. logs at 09:00 and 10:30 with an end of 17:00 give
                    // 09:00-10:30 and 10:30-17:00.
                    for (var i = 0; i < agentSpans.Count - 1; i++)
                        agentSpans[i].EndTime = agentSpans[i + 1].StartTime;
                    agentSpans.Last().EndTime = p.EndTime;
  
                    spans.AddRange(agentSpans);
                }
            }
            var labels = new[]
                {
                    new GridLabel("Agent", "Agent"),
                    new GridLabel("State", "State"),
                    new GridLabel(p.IsCsv ? "Start Time (" + p.Offset.DisplayName + ")" : "Start Time" ,"StartTime"),
                    new GridLabel(p.IsCsv ? "End Time (" + p.Offset.DisplayName + ")" : "End Time", "EndTime"),
                    new GridLabel("Duration","Duration")
                };
            // Duration shows whole hours padded to at least two digits, followed by minutes and
            // seconds, so 26 h 5 min 3 s becomes 26:05:03 instead of wrapping into days.
            return GridHelpers.CustomGrid(
                spans.Select(d => new
                                    {
                                        d.Agent,
                                        d.State,
                                        StartTime = d.StartTime.FormatDateTimeWithOffset(p.Offset, "MM/dd/yyyy h:mm tt"),
                                        EndTime = d.EndTime.FormatDateTimeWithOffset(p.Offset, "MM/dd/yyyy h:mm tt"),
                                        Duration = ((int)d.Duration.TotalHours).ToString("00") + d.Duration.ToString(@"\:mm\:ss")
                                    }).ToList(), labels);
        }

        private class PresenceSpan
        {
            public string Agent;
            public string State;
            public DateTime StartTime;
            public DateTime EndTime;
            public TimeSpan Duration { get { return EndTime - StartTime; } }
        }
    }
}
