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

        internal AgentPresenceHistory(IAgentAvailabilityData data)
        {
            _data = data ?? DashboardData.Instance;
        }

        public ChartBase Queue(ReportParams p)
        {
            var agents = _data.GetAgentsInQueue(p.QueueId);
            var logs = _data.PresenceHistoryForAgents(p.QueueId, agents, p.StartTime, p.EndTime);
            var lst = new List<PresenceSpan>();
            foreach (var agent in agents.Values)
            {
                var tmpLst = new List<PresenceSpan>();
                var records = logs[agent.ExpertId].OrderBy(h=>h.Timestamp).ToList();
                if (records.Any(h => h.Timestamp > p.StartTime.AddDays(-1)))
                {
                    foreach (var record in records.Where(h => h.Timestamp > p.StartTime.AddDays(-1)))
                    {
                        var t = new PresenceSpan
                                    {
                                        Agent = agent.DisplayName,
                                        State = record.IMPresenceStr,
                                        StartTime = record.Timestamp
                                    };
                        tmpLst.Add(t);
                    }
                    for (var i = 0; i < tmpLst.Count - 1; i++)
                        tmpLst[i].EndTime = tmpLst[i + 1].StartTime;
                    tmpLst.Last().EndTime = p.EndTime;
  
                    lst.AddRange(tmpLst);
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
            return GridHelpers.CustomGrid(
                lst.Select(d => new
                                    {
                                        d.Agent,
                                        d.State,
                                        StartTime = d.StartTime.FormatDateTimeWithOffset(p.Offset, "MM/dd/yyyy h:mm tt"),
                                        EndTime = d.EndTime.FormatDateTimeWithOffset(p.Offset, "MM/dd/yyyy h:mm tt"),
                                        Duration = ((int)d.Duration.TotalHours).ToString("00") + d.Duration.ToString(@"\:mm\:ss")
                                    }).ToList(), labels.ToArray());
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
