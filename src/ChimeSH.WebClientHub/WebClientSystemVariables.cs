/*
 * Builds a snapshot of the substitution values for one seeker and queue. The constructor resolves
 * queue id and name from the queue URI through the static data sources, keeps the seeker URI and
 * custom data, and expands a schedule record into one interval per weekday. It also works out
 * whether the queue is open right now, counts experts who can take a session, and builds a Teams
 * chat link. The constructor assigns only some of the many properties. CurrentDate, CurrentTime,
 * ServerIP and ServerFQDN are computed again on every read.
 */
using System.Net;
using System.Net.Sockets;
using System.Linq;
using DataLayer;
using log4net;
using QueueBot.Core;
using QueueBot.Interfaces;
using System;
using System.Collections.Generic;
using Chime.Enums;
using Chime.Settings;
using ChimeSH.Modules.Dashboard;

namespace ChimeSH.WebClientHub
{
    [Serializable]
    public class WebClientSystemVariables : ISystemVariables
    {
        private static readonly ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The data sources and the clock are internal static fields rather than constants, so code
        /// in the same assembly can swap them. Every instance built afterwards reads from whatever
        /// is assigned at that time.
        /// </summary>
        internal static IQueueData QueueData = DataLayer.QueueData.Instance;
        internal static IEngineData EngineData = DataLayer.EngineData.Instance;
        internal static IDashboardData DashboardData = DataLayer.DashboardData.Instance;
        /// <summary>
        /// Only the availability check reads this clock. CurrentDate and CurrentTime read the
        /// system clock directly.
        /// </summary>
        internal static Func<DateTime> UtcNow = () => DateTime.UtcNow;

        public WebClientSystemVariables(string queueUri, string seekerUri, Dictionary<string, string> seekerData, DataLayer.DTOs.ScheduleRecord schedule)
        {
            // Both lookups take the same queue URI. QueueID must be set before
            // AvailableExpertsCount, which is computed from it further down.
            QueueID = QueueData.GetQueueId(queueUri);
            QueueName = EngineData.GetQueueNameByUri(queueUri);
            SeekerUri = seekerUri;
            Custom = seekerData;
            // A null schedule leaves Schedule null. Otherwise the dictionary has exactly seven
            // entries, one for each DayOfWeek value, each holding whatever ScheduleForDay returns
            // for that day.
            Schedule = schedule == null ? null : Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().ToDictionary(d => d, d => schedule.ScheduleForDay(d));
            // Defaults to available whenever there is no schedule or no entry for the current
            // moment. For example, a null schedule gives true. A schedule whose current interval
            // does not contain UtcNow() gives false.
            QueueAvailable = schedule?.ScheduleFor(DateTimeOffset.Now)?.ContainsTime(UtcNow()) ?? true;
            AvailableExpertsCount = AvailableAgentCountForQueue(QueueID);
            // The raw queue URI is appended after the "28:" prefix without any encoding.
            TeamsClickToChatLink = "https://teams.microsoft.com/l/chat/0/0?users=28:" + queueUri;
        }

        #region Agent requested, not available for AA

        public int AvailableExpertsCount { get; }

        //This field is not generic and shouldn't be used.
        //It only works for session substitution of into the
        //_NO ANSWER_NOTIFY template, when an agent's connecting.
        //It is only referenced in a barely used
        //substitute-connecting-agent-not-answered
        //template. Do NOT use this field.
        public string ChatID { get; private set; }

        public string ConnectedExpert { get; private set; }

        public string CurrentDate
        {
            get
            {
                // Uses the server's local date and the current culture's short date format, so the
                // text depends on the host's regional settings.
                return DateTime.Today.ToShortDateString();
            }
        }

        public string CurrentTime
        {
            get
            {
                return DateTime.Now.ToShortTimeString();
            }
        }

        public bool IsConnectedWithAgent { get; }

        public int NumberOfAgentsConnected { get; set; }

        public List<ISysVarExpert> ConnectedAgents { get; set; }

        public List<ISysVarExpert> OtherAgents { get; set; }

        #endregion

        #region Agent requested but not available (VA)

        public ISysVarExpert Agent { get; set; }

        #endregion

        #region Expert responding and chatting with seeker

        public string ExpertDisplayName { get; private set; }

        public string ExpertEmail { get; private set; }

        public string ExpertFirstName { get; private set; }

        public string ExpertLastName { get; private set; }

        public string ExpertFullName { get; private set; }

        public int ExpertId { get; private set; }

        #endregion

        #region Requests from Queue and its Associated Systems/Views

        public string QueueName { get; }

        public int QueueID { get; set; }

        public bool QueueAvailable { get; set; }

        public Dictionary<DayOfWeek, DataLayer.DTOs.Report.DateTimeInterval> Schedule { get; set; }

        public string RolloverQueueName { get; }

        //Based on last 10 minutes
        public int SeekerAverageWaitTime { get; }

        public TimeSpan SeekerAverageWaitTimeMinutes { get; }

        public int SeekerAverageWaitTimeLastHour { get; }

        public TimeSpan SeekerAverageWaitTimeLastHourMinutes { get; }
        #endregion

        #region Seeker questions and info
        public string SeekerDisplayName { get; }

        public string SeekerFullName { get; }

        public string SeekerFirstName { get; }

        public string SeekerLastName { get; }

        public string SeekerUri { get; private set; }

        public string SeekerSamAccount { get; private set; }

        public string SeekerQuestion { get; }

        public string SeekerToken { get; }

        public int SeekerTimeWaiting { get; }

        public TimeSpan SeekerTimeWaitingMinutes { get; }
        #endregion

        #region Queue convenience templates

        public int ExpectedWaitTimeSeconds { get; }

        public TimeSpan ExpectedWaitTime { get; }

        public int ExpectedWaitTimeSecondsLastHour { get; }

        public TimeSpan ExpectedWaitTimeLastHour { get; }

        public int WaitingSeekerCount { get; }

        public int WaitMessageCount { get; set; }
        #endregion

        #region Transfer system variables

        public string TransferFrom { get; private set; }

        public string TransferTo { get; private set; }

        #endregion

        public string SeekerEmail { get; }

        /// <summary>
        /// Holds the seekerData dictionary passed to the constructor, typed as object.
        /// </summary>
        public object Custom { get; }

        public string ConferenceUri { get; set; }

        #region URLs

        public string ExpertDashboardUrl { get; private set; }

        public string QueueDashboardUrl { get; private set; }

        public string SessionGuid { get; private set; }

        public string SessionGuidUrlEncoded { get; private set; }

        public string ServerIP
        {
            get
            {
                // Resolves DNS on every read and returns the first IPv4 address. First() throws
                // InvalidOperationException if the host has no IPv4 address.
                return Dns.GetHostAddresses(Dns.GetHostName()).Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).First().ToString();
            }
        }

        public string ServerFQDN => ChimeSettings.WebServer.GetFQDN();

        public string ExpertCWEUrl { get; private set; }

        public string SessionToolsWindowUrl { get; set; }

        #endregion //End of URLs

        #region Other Queue data

        public string ReferrerUrl { get; }

        public string PrimarySkillTag { get; }

        public string SkillTags { get; }

        public string SessionFeedbackUrl { get; private set; }

        #endregion 

        public string MessageSender { get; set; }

        public string BotName { get; set; }

        public string Text { get; set; }

        public string SelectedOption { get; set; }

        public int PositionInQueue { get; }

        public int TotalSessionCount { get; set; }

        public int ConnectedSessionCount { get; set; }


        
        /// <summary>
        /// Generates a local user agentcount dictionary, filtered by disabled agents and presence.
        /// Based on the assumption that all agents within expertpool are preloaded by queues.
        /// </summary>
        /// <param name="queue">queue id</param>
        /// <returns>how many agents are available to take a session</returns>
        private static int AvailableAgentCountForQueue(int queue)
        {
            // The expert list comes from DashboardModule's cache under the AgentCount key for this
            // queue, with 30 passed as the cache argument. The database is queried only when the
            // cache supplies no entry. ToList copies the result, so RemoveAll below does not
            // change the cached sequence.
            List<DataLayer.DTOs.Queue.QueueSettingsExpert> experts = DashboardModule.CachedItem(queue, DashboardModule.CacheKeys.AgentCount, () => QueueData.GetExpertsInQueue(queue), 30).ToList();

            //Filter out Disabled agents
            experts.RemoveAll(a => QueueController.IsExpertDisabledInQueue(queue, a.id));

            int availableAgentsInQueue = 0;

            // An expert counts only when ExpertPool holds an entry for the id and that entry is
            // Available. Ids missing from the pool are skipped. For example, 5 experts with 1
            // disabled leaves 4; if 2 of those are absent from the pool or unavailable, the result
            // is 2.
            foreach (var item in experts)
            {
                var expert = ExpertPool.Instance.Get(item.id);
                if (expert != null && expert.Available)
                {
                    ++availableAgentsInQueue;
                }
            }

            return availableAgentsInQueue;
        }

        public string TeamsClickToChatLink { get; }

        public string SessionState { get; }
    }
}
