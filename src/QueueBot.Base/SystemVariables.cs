/*
 * Builds a snapshot of chat-session, queue, seeker and expert values as flat properties, plus a
 * TimeSpan formatting extension. One construction path reads an ISession; the other reads a queue
 * and a bot Activity, so only queue and seeker fields are filled there. Both paths call private
 * Populate helpers that write into shared properties, and the order matters: queue configuration
 * sets QueueID and ExpertDashboardUrl before stats and URLs read them. Wait times are stored
 * twice, as truncated whole seconds and as a TimeSpan.
 */
using System;
using System.Linq;
using QueueBot.Interfaces;
namespace QueueBot.Base
{
    using DataLayer;
    using DataLayer.DTOs.Report;
    using Chime.Settings;
    using Chime.Utils;
    using Microsoft.Bot.Schema;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Dynamic;
    using System.Globalization;
    using System.Web;
    using Chime.Enums;

    /// <summary>
    /// Most properties are set once during construction and only read afterwards; a few keep public
    /// setters.
    /// </summary>
    [Serializable]
    public class SystemVariables2 : ISystemVariables
    {
        public List<ISysVarExpert> ConnectedAgents { get; set; } = new List<ISysVarExpert>();
        public List<ISysVarExpert> OtherAgents { get; set; } = new List<ISysVarExpert >();
        public ISysVarExpert Agent { get; set; } = new SysVarExpert();
        public string BotName { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;

        public string SelectedOption { get; set; } = string.Empty;
        /// <summary>
        /// The public session constructors differ only in which optional argument they pass to the
        /// private constructor below.
        /// </summary>
        public SystemVariables2(ISession session) : this(session, null, null) { }
        public SystemVariables2(ISession session, string senderName) : this(session, senderName, null) { }
        public SystemVariables2(ISession session, ISysVarExpert expert) : this(session, null, expert) { }

        private SystemVariables2(ISession session, string senderName = null, ISysVarExpert expert = null)
        {

            // Normalizes the expert. With none given, one is built from session.Expert. An IExpert
            // is wrapped in a new SysVarExpert. Any other ISysVarExpert is used as given.
            expert = expert == null ? SysVarExpert.Create(session.Expert) : (expert is IExpert ? new SysVarExpert((IExpert)expert) : expert);

            ConferenceUri = session.ConferenceUri;
            ChatID = session.SessionID.ToString(CultureInfo.InvariantCulture);
            SessionGuid = session.SessionGuid;
            SessionGuidUrlEncoded = HttpUtility.UrlEncode(session.SessionGuid);
            SessionToolsWindowUrl = ChimeSettings.WebServer.PreferredUriScheme + ChimeSettings.WebServer.GetFQDN() + "/Chime/#!/Session/cwe/" + session.SessionGuid;
            // The cast truncates toward zero, so 59.9 seconds of waiting is stored as 59.
            SeekerTimeWaiting = (int)session.WaitTime.Elapsed().TotalSeconds;
            SeekerTimeWaitingMinutes = session.WaitTime.Elapsed();
            WaitMessageCount = session.WaitingMessageTimer.Count;
            SessionFeedbackUrl = $"{ChimeSettings.WebServer.PreferredUriScheme}{ChimeSettings.WebServer.GetFQDN()}/Chime/#!/guest/rate-session/{session.SessionID}";
            // The count check makes sure Peek only runs when there is history; it reads the latest
            // choice without removing it.
            if(session.InterviewChoiceHistory.Count > 0)
            {
                SelectedOption = session.InterviewChoiceHistory.Peek();
            }
            
            SessionState = session.State.ToString();

            SeekerQuestion = session.Question;
            // Queue config must run first: it sets ExpertDashboardUrl used on the next line,
            // QueueID used by PopulateQueueStats, and QueueName used for MessageSender.
            PopulateQueueConfig(session.IMQueue);
            ExpertCWEUrl = this.ExpertDashboardUrl + "?session=" + this.SessionGuidUrlEncoded;
            // Runs after SeekerTimeWaitingMinutes is set, so the expected-wait values subtract the
            // time this seeker has already waited.
            PopulateQueueStats();
            PopulateSeekerInfo(session.Seeker);

            MessageSender = senderName ?? QueueName;
            PopulateExpertInfo(expert);
            NumberOfAgentsConnected = session.SessionExperts.Count;
            ConnectedAgents = session.SessionExperts.AllExperts;
            // Holds every expert on the session except the normalized expert from above.
            OtherAgents = session.SessionExperts.ExceptExpert(expert);
            // A session that has not started routing is ranked as if it started now.
            PopulateQueueCounts(session.IMQueue.SessionList, session.StartedRoutingAt ?? DateTime.UtcNow);
        }

        /// <summary>
        /// Used when there is a queue and an incoming activity but no session. Wait time stays
        /// zero, so expected wait equals the queue average, and expert fields stay unset.
        /// </summary>
        public SystemVariables2(IIMQueue queue, Activity activity)
        {
            PopulateQueueCounts(queue.SessionList, DateTime.UtcNow);
            Custom = new BetterExpando(true, true, null);
            ChatID = string.Empty;
            PopulateQueueConfig(queue);
            PopulateQueueStats();
            SeekerDisplayName = activity.From.Name;
            SeekerFullName = activity.From.Name;
            if(!string.IsNullOrEmpty(activity.From.Name))
            {
                // The name is split on single spaces. "Ada Lovelace King" gives first "Ada" and
                // last "King"; a one-word name fills both with that word. For a null or empty name
                // both stay null.
                SeekerFirstName = activity.From.Name.Split(' ').FirstOrDefault();
                SeekerLastName = activity.From.Name.Split(' ').LastOrDefault();
            }
            SeekerUri = activity.From.Id;
            SeekerQuestion = activity.Text;
        }

        /// <summary>
        /// Without an expert, the string fields become empty and ExpertId becomes -1. Agent then
        /// keeps its default empty SysVarExpert.
        /// </summary>
        private void PopulateExpertInfo(ISysVarExpert expert)
        {
            IsConnectedWithAgent = expert != null;
            if (expert != null)
            {
                Agent = expert;
            }
            ConnectedExpert = expert?.Uri ?? string.Empty;
            ExpertDisplayName = expert?.ExpertDN ?? string.Empty;
            ExpertEmail = expert?.Email ?? string.Empty;
            ExpertFirstName = expert?.FirstName ?? string.Empty;
            ExpertLastName = expert?.LastName ?? string.Empty;
            // Full name and display name both come from ExpertDN.
            ExpertFullName = expert?.ExpertDN ?? string.Empty;
            ExpertId = expert?.ID ?? -1;
        }

        private void PopulateSeekerInfo(ISeeker seeker)
        {
            // Copies each seeker data pair into an ExpandoObject through its dictionary interface.
            // The Add call throws if the same key appears twice.
            Custom = new BetterExpando(true, true, (ExpandoObject)seeker.GetSeekerData().Aggregate((IDictionary<string, object>)new ExpandoObject(), (a, kv) => { a.Add(kv.Key, kv.Value); return a; }));
            SeekerDisplayName = seeker.SeekerDN;
            SeekerFullName = seeker.SeekerDN;
            SeekerFirstName = seeker.SeekerFirstName;
            SeekerLastName = seeker.SeekerLastName;
            SeekerUri = seeker.SipUri;
            SeekerSamAccount = seeker.SamAccountName;
            SeekerToken = seeker.SeekerGUID.ToString();
            SeekerEmail = seeker.Email;
            ReferrerUrl = seeker.ReferrerUrl;
            // With tags ["billing","vpn"], the primary tag is "billing" and SkillTags is "billing,
            // vpn". With no tags, both are empty strings.
            PrimarySkillTag = seeker.SkillTags.FirstOrDefault() ?? string.Empty;
            SkillTags = string.Join(", ", seeker.SkillTags);
        }
        private void PopulateQueueConfig(IIMQueue queue)
        {
            this.AvailableExpertsCount = queue.ExpertList.AvailableExpertCount;
            // Uses server local time and current-culture short formats, unlike the UTC timestamps
            // used for queue position.
            CurrentDate = DateTime.Now.ToShortDateString();
            CurrentTime = DateTime.Now.ToShortTimeString();
            QueueName = queue.QueueName;
            QueueID = queue.ID;
            RolloverQueueName = queue.RolloverQueue?.Name ?? string.Empty;
            ExpertDashboardUrl = $"{ChimeSettings.WebServer.PreferredUriScheme}{ChimeSettings.WebServer.GetFQDN()}/Chime#!/agent/dash/{QueueID}/active";
            QueueDashboardUrl = $"{ChimeSettings.WebServer.PreferredUriScheme}{ChimeSettings.WebServer.GetFQDN()}/Chime#!/queue-dashboard/{QueueID}/dash";
            // Takes the first IPv4 address of this host. First throws if the host has none.
            ServerIP = Dns.GetHostAddresses(Dns.GetHostName()).First(ip => ip.AddressFamily == AddressFamily.InterNetwork).ToString();
            ServerFQDN = ChimeSettings.WebServer.GetFQDN();
            TeamsClickToChatLink = "https://teams.microsoft.com/l/chat/0/0?users=28:" + queue.QueueUri;
            TransferFrom = queue.QueueName;
            TransferTo = queue.RolloverQueue?.Name ?? string.Empty;
            QueueAvailable = queue.Online;

            // Holds one entry for each of the seven days, each from the queue scheduler.
            Schedule = new Dictionary<DayOfWeek, DateTimeInterval>()
            {
                [DayOfWeek.Sunday] = queue.Scheduler.GetScheduleForDay(DayOfWeek.Sunday),
                [DayOfWeek.Monday] = queue.Scheduler.GetScheduleForDay(DayOfWeek.Monday),
                [DayOfWeek.Tuesday] = queue.Scheduler.GetScheduleForDay(DayOfWeek.Tuesday),
                [DayOfWeek.Wednesday] = queue.Scheduler.GetScheduleForDay(DayOfWeek.Wednesday),
                [DayOfWeek.Thursday] = queue.Scheduler.GetScheduleForDay(DayOfWeek.Thursday),
                [DayOfWeek.Friday] = queue.Scheduler.GetScheduleForDay(DayOfWeek.Friday),
                [DayOfWeek.Saturday] = queue.Scheduler.GetScheduleForDay(DayOfWeek.Saturday),
            };
        }
        private void PopulateQueueStats()
        {
            var qs = DashboardData.Instance.GetQueueStatus(QueueID);
            // The int fields hold truncated whole seconds, and the matching "Minutes" fields hold
            // the full TimeSpan.
            SeekerAverageWaitTime = (int)qs.AverageWait.TotalSeconds;
            SeekerAverageWaitTimeMinutes = qs.AverageWait;
            SeekerAverageWaitTimeLastHour = (int)qs.AverageWaitLastHour.TotalSeconds;
            SeekerAverageWaitTimeLastHourMinutes = qs.AverageWaitLastHour;
            // Example: an average of 5 minutes minus 2 minutes already waited gives 3 minutes,
            // which is 180 seconds. If the seeker has waited longer than the average, the result
            // is negative.
            ExpectedWaitTime = SeekerAverageWaitTimeMinutes - SeekerTimeWaitingMinutes;
            ExpectedWaitTimeSeconds = (int)ExpectedWaitTime.TotalSeconds;
            ExpectedWaitTimeLastHour = SeekerAverageWaitTimeLastHourMinutes - SeekerTimeWaitingMinutes;
            ExpectedWaitTimeSecondsLastHour = (int)ExpectedWaitTimeLastHour.TotalSeconds;
        }
        private void PopulateQueueCounts(ISessionList sessionList, DateTime startedRouting)
        {
            TotalSessionCount = sessionList.Count;
            ConnectedSessionCount = sessionList.ConnectedSessionCount;
            WaitingSeekerCount = sessionList.WaitingSessionCount;
            // Position counts waiting sessions that started routing strictly earlier, plus one.
            // With 3 earlier sessions the position is 4; a session that ties on start time does
            // not count.
            PositionInQueue = sessionList.WaitingSessions.Count(s => s.StartedRoutingAt < startedRouting) + 1;
        }

        public int AvailableExpertsCount { get; private set; }
        /// <summary>
        /// Read-only values such as this one are assigned only in the constructors. ChatID is the
        /// session ID in invariant-culture digits, or empty on the activity path.
        /// </summary>
        public string ChatID { get; }
        public string ConnectedExpert { get; private set; }
        public string CurrentDate { get; private set; }
        public string CurrentTime { get; private set; }
        public bool IsConnectedWithAgent { get; private set; }
        public int NumberOfAgentsConnected { get; set; }
        public string ExpertDisplayName { get; private set; }
        public string ExpertEmail { get; private set; }
        public string ExpertFirstName { get; private set; }
        public string ExpertLastName { get; private set; }
        public string ExpertFullName { get; private set; }
        public int ExpertId { get; private set; }
        public string QueueName { get; private set; }
        public int QueueID { get; private set; }
        public bool QueueAvailable { get; set; }
        public Dictionary<DayOfWeek, DateTimeInterval> Schedule { get; set; }
        public string RolloverQueueName { get; private set; }
        public int SeekerAverageWaitTime { get; private set; }
        public TimeSpan SeekerAverageWaitTimeMinutes { get; private set; }
        public int SeekerAverageWaitTimeLastHour { get; private set; }
        public TimeSpan SeekerAverageWaitTimeLastHourMinutes { get; private set; }
        public string SeekerDisplayName { get; private set; }
        public string SeekerFullName { get; private set; }
        public string SeekerFirstName { get; private set; }
        public string SeekerLastName { get; private set; }
        public string SeekerUri { get; private set; }
        public string SeekerSamAccount { get; private set; }
        public string SeekerQuestion { get; }
        public string SeekerToken { get; private set; }
        public int SeekerTimeWaiting { get; }
        /// <summary>
        /// Set only on the session path; on the activity path it stays TimeSpan.Zero.
        /// </summary>
        public TimeSpan SeekerTimeWaitingMinutes { get; }
        public int ExpectedWaitTimeSeconds { get; private set; }
        public TimeSpan ExpectedWaitTime { get; private set; }
        public int ExpectedWaitTimeSecondsLastHour { get; private set; }
        public TimeSpan ExpectedWaitTimeLastHour { get; private set; }
        public int WaitingSeekerCount { get; private set; }
        public int WaitMessageCount { get; set; }
        public string TransferFrom { get; private set; }
        public string TransferTo { get; set; }
        public string SeekerEmail { get; private set; }
        /// <summary>
        /// Holds the seeker's custom data as a BetterExpando; the activity path passes null data.
        /// </summary>
        public object Custom { get; private set; }
        public string ConferenceUri { get; set; }
        public string ExpertDashboardUrl { get; private set; }
        public string QueueDashboardUrl { get; private set; }
        public string SessionGuid { get; }
        public string SessionGuidUrlEncoded { get; }
        public string ServerIP { get; private set; }
        public string ServerFQDN { get; private set; }
        public string ExpertCWEUrl { get; }

        public string SessionToolsWindowUrl { get; set; }

        public string ReferrerUrl { get; private set; }

        public string PrimarySkillTag { get; private set; }

        public string SkillTags { get; private set; }
        public string SessionFeedbackUrl { get; }

        /// <summary>
        /// Falls back to QueueName when no sender name is given.
        /// </summary>
        public string MessageSender { get; set; }
        public int PositionInQueue { get; private set; }
        public int TotalSessionCount { get; private set; }
        public int ConnectedSessionCount { get; private set; }
        public string TeamsClickToChatLink { get; private set; }

        public string SessionState { get; }
    }

    public static class TimespanExtensions
    {
        /// <summary>
        /// Picks the coarsest unit that fits and always pads seconds to two digits. For example, 30
        /// s gives "30s", 75 s gives "1m 15s", 3725 s gives "1h 2m 05s", and 26 hours gives "1d 2h
        /// 0m 00s".
        /// </summary>
        public static string SmartFormat(this TimeSpan t)
        {
            // Negative spans, such as a negative expected wait, have TotalSeconds below 60 and so
            // take this first branch.
            if (t.TotalSeconds < 60)
            {
                return t.ToString(@"ss's'");
            }
            else if (t.TotalMinutes < 60)
            {
                return t.ToString(@"m'm 'ss's'");
            }
            else if (t.TotalDays < 1)
            {
                // Here h is the hours part, which stays within 0 to 23 because days are handled in
                // the branch below.
                return t.ToString(@"h'h 'm'm 'ss's'");
            }
            else
            {
                return t.ToString(@"d'd 'h'h 'm'm 'ss's'");
            }
        }
    }
}
