/*
 * Builds dashboard figures for one queue: session counts per state, hourly session traffic,
 * today's schedule, and the agent list. The database reads in QueueSessions and QueueTraffic are
 * wrapped, so a failure is logged and gives zero counts instead of an exception. Agent rows pass
 * through FixupAgentInQueue before sorting. That step overrides availability from the agent's
 * disabled state in the queue and from the expert pool's daily chat counters.
 */
using Chime.Enums;
using Chime.Utils;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Expert;
using log4net;
using Newtonsoft.Json;
using QueueBot.Core;
using QueueBot.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace ChimeSH.Model.Dashboard
{
    public class QueueDashGenerator
    {
        /// <summary>
        /// Tallies sessions by state; Counts has one entry for every SessionState value, which is
        /// zero when no session matches.
        /// </summary>
        public class QueueSessionsData
        {
            public Dictionary<SessionState, int> Counts { get; }
            /// <summary>
            /// Charts only states with at least one session, labelled with the state's
            /// pretty-printed name.
            /// </summary>
            public List<LabelValue> ChartData => Counts.Where(kv => kv.Value > 0).Select(kv => new LabelValue(kv.Key.PrettyPrint(), kv.Value)).ToList();
            /// <summary>
            /// Returns 0 for a state missing from Counts, which can only be a value outside the
            /// enum's defined members.
            /// </summary>
            public int this [SessionState s]
            {
                get
                {
                    if (Counts.TryGetValue(s, out int val))
                        return val;
                    else
                        return 0;
                }
            }

            public QueueSessionsData(List<SessionStates> sessionData)
            {
                // Distinct is needed because enum members sharing a numeric value appear more than
                // once in GetValues, and ToDictionary would throw on the duplicate key.
                IEnumerable<SessionState> states = ((SessionState[])Enum.GetValues(typeof(SessionState))).Distinct();
                // For example, 3 sessions in one state and 2 in another give counts of 3 and 2,
                // with every other state 0.
                Counts = states.ToDictionary(s => s, s => sessionData.Count(qs => qs.SessionState == s));
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly DataLayer.IDashboardData _db;
        private readonly IExpertPool _expertPool;

        public QueueDashGenerator(DataLayer.IDashboardData db, IExpertPool expertPool)
        {
            _db = db;
            _expertPool = expertPool;
        }

        public QueueSessionsData QueueSessions(int queueId, DateTime startDate)
        {
            List<SessionStates> sessionData;
            try
            {
                sessionData = _db.GetSessionStates(queueId, startDate);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                // On a read failure the result is built from an empty list, so every state reports
                // 0.
                return new QueueSessionsData(new List<SessionStates>());
            }
            return new QueueSessionsData(sessionData);
        }



        /// <summary>
        /// isScheduled is true only when a schedule exists and its mode is not NoSchedule. On and
        /// Off stay null unless the schedule yields an interval for the current moment. AlwaysOn is
        /// read separately and does not depend on the schedule.
        /// </summary>
        public static DashboardSchedule GetTodaysSchedule(int queueId, IEngineData engineData)
        {
            var sched = engineData.GetScheduleForQueue(queueId);
            DateTime? start = null, end = null;
            var scheduled = sched != null && sched.ScheduleMode != ScheduleType.NoSchedule;

            if (sched != null)
            {
                var interval = sched.ScheduleFor(DateTimeOffset.Now);
                if (scheduled && interval != null)
                {
                    start = interval.Start;
                    end = interval.End;
                }
            }

            bool alwaysOn = engineData.IsAlwaysOn(queueId);

            return new DashboardSchedule
            {
                isScheduled = scheduled,
                On = start,
                Off = end,
                AlwaysOn = alwaysOn
            };
        }

        /// <summary>
        /// Counts session starts in each hourly interval, with both bounds inclusive, and labels
        /// each interval with its start in round-trip ISO 8601 form. If the read fails, the start
        /// list stays empty and every interval reports 0.
        /// </summary>
        public List<LabelValue> QueueTraffic(int queueId, System.DateTime startTime, System.DateTime endTime)
        {
            var trafficIntervals = ReportTimeUtilities.GetIntervals(TimeFrames.BySpecificHour, startTime, endTime);
            List<System.DateTime> sessionStartTimes = new List<System.DateTime>();

            try
            {
                sessionStartTimes = _db.GetStartTimesForSessionsBetween(queueId, startTime, endTime);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
            }

            return trafficIntervals.Select(r =>
            {
                return new LabelValue(r.Item1.ToString("O"),
                    sessionStartTimes.Count(s => s >= r.Item1 && s <= r.Item2));
            }).ToList();
        }

        /// <summary>
        /// Sorting happens after the per-queue fixups, so agents are ordered by their overridden
        /// numeric availability, ascending, and then by name.
        /// </summary>
        public List<DashboardAgent> GetDashboardAgents(int queueId)
        {
            List<DashboardAgent> dashboardAgents;
            dashboardAgents = DashboardData.Instance.GetDashboardAgents(queueId);
            foreach (var a in dashboardAgents)
            {
                FixupAgentInQueue(a, queueId);
            }
            // sort by status then name
            dashboardAgents = dashboardAgents.OrderBy(a => a.available).ThenBy(a => a.name).ToList();

            return dashboardAgents;
        }

        /// <summary>
        /// Adjusts one agent row in place. An agent disabled in the queue is marked Disabled and
        /// shown Offline, unless on vacation. When the expert pool knows the agent, the row takes
        /// its daily limit and count, and a count equal to a nonzero limit sets PastMaxChats,
        /// overriding Offline and OnVacation. For example, a limit of 5 with 5 chats gives
        /// PastMaxChats, while a limit of 0 skips the check.
        /// </summary>
        public static void FixupAgentInQueue(DashboardAgent dashboardAgent, int queueId)
        {
            if (QueueController.IsExpertDisabledInQueue(queueId, dashboardAgent.id))
            {
                dashboardAgent.enableState = QueueExpertDisabledState.Disabled;
                if (dashboardAgent.available != (int)AgentState.OnVacation)
                    dashboardAgent.available = (int)AgentState.Offline;
            }
            else
            {
                dashboardAgent.enableState = QueueExpertDisabledState.Enabled;
            }

            var qe = ExpertPool.Instance.Get(dashboardAgent.id);
            if (qe != null)
            {
                dashboardAgent.maxChatsPerDay = qe.MaxChatsDay;
                dashboardAgent.chatsToday = qe.ChatsToday;
                if (qe.MaxChatsDay != 0 && qe.ChatsToday == qe.MaxChatsDay)
                {
                    dashboardAgent.available = (int)AgentState.PastMaxChats;
                }
            }
        }
    }
}
