/*
 * Answers the calls virtual agents make back into Chime and leaves loading, offering sessions and
 * delivering messages to derived classes. Almost every call takes a session ID, resolves it
 * through OpenSessions to the session a virtual agent holds, and hands that session to a
 * VirtualAgentAPI instance; an ID not in OpenSessions throws ArgumentException. A few calls take
 * no session: skill tags, expert names by queue, and logging, which writes to a separate
 * VirtualAgents logger.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AdaptiveCards;
using DataLayer;
using log4net;
using QueueBot.Interfaces;

namespace QueueBot.VirtualAgents
{
    /// <summary>
    /// What virtual agents can ask of Chime (IPluginManager), answered for the sessions they hold (OpenSessions);
    /// the derived plugin manager loads the agents and hands them sessions and messages.
    /// </summary>
    public abstract class PluginManagerBase : IPluginManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Messages from plugins are written to a logger named VirtualAgents, apart from this
        /// class's own logger.
        /// </summary>
        private static readonly ILog VirtualAgentLog = LogManager.GetLogger("VirtualAgents");

        /// <summary>
        /// Static, so every plugin manager in the process shares one map of held sessions keyed by
        /// session ID. Only derived classes can reach it to add and remove entries.
        /// </summary>
        protected static ConcurrentDictionary<int, VirtualAgentSession> OpenSessions { get; } = new ConcurrentDictionary<int, VirtualAgentSession>();

        /// <summary>
        /// One API instance per plugin manager serves every session this manager is asked about.
        /// </summary>
        private readonly VirtualAgentAPI _api = new VirtualAgentAPI();

        public abstract IEmailServices Email { get; }

        public abstract IActiveDirectoryServices ActiveDirectory { get; }

        public abstract bool Load(bool updateDB = false, bool isTest = false, Dictionary<IVirtualAgent, string> mockVirtualAgents = null);

        public abstract Task Unload();

        public abstract Dictionary<int, VirtualAgentProps> GetLoadedVirtualAgents();

        public abstract Task<bool> BrokerSeekerOfferToVA(int vaId, ISession sess, PreviousSessionState? prevState);

        public abstract Task<bool> SeekerConnected(int vaId, int sessionId);

        public abstract Task<bool> BrokerMessageToVA(int vaId, int sessionId, string email, string message);

        public abstract Task<bool> BrokerSeekerDisconnected(int vaId, int sessionId);

        public abstract bool DisconnectVirtualAgent(int sessionId, bool keepAlive);

        public abstract bool RemoveFromOpenSessions(int sessionId, bool keepAlive);

        /// <summary>
        /// Throws instead of returning null, so each per-session call fails with ArgumentException
        /// for a session no virtual agent holds, before the API is touched.
        /// </summary>
        private ISession Session(int sessionId)
        {
            if (OpenSessions.TryGetValue(sessionId, out var vaSession))
            {
                return vaSession.Session;
            }

            throw new ArgumentException($"Session {sessionId} is not held by a virtual agent", nameof(sessionId));
        }

        /// <summary>
        /// The Clean variants call matching API methods; VirtualAgentAPI decides how their results
        /// differ.
        /// </summary>
        public PreChatData PreChatLookup(int sessionId) => _api.PreChatLookup(Session(sessionId));

        public PreChatData PreChatLookupClean(int sessionId) => _api.PreChatLookupClean(Session(sessionId));

        public PostChatData PostChatEvent(int sessionId) => _api.PostChatEvent(Session(sessionId));

        public PostChatData PostChatEventClean(int sessionId) => _api.PostChatEventClean(Session(sessionId));

        public List<VAFile> GetFiles(int sessionId) => _api.GetFiles(Session(sessionId));

        /// <summary>
        /// Needs no held session, so it works for any caller.
        /// </summary>
        public List<string> GetAllSkillTags() => _api.GetBestMatchSkillTags();

        public void SendTextResourceToSeeker(int sessionId, TextResourceTypes type) => _api.SendTextResourceToSeeker(Session(sessionId), type);

        public List<string> GetChatMessages(int sessionId) => _api.GetChatMessages(Session(sessionId));

        public List<string> GetChatMessagesClean(int sessionId) => _api.GetChatMessagesClean(Session(sessionId));

        public Dictionary<string, string> GetSeekerDictionary(int sessionId) => _api.GetSeekerDictionary(Session(sessionId));

        public Dictionary<string, string> GetSeekerDictionaryClean(int sessionId) => _api.GetSeekerDictionaryClean(Session(sessionId));

        public void LogMessageInChime(LoggingLevel level, string msg)
        {
            // Debug, Warn and Error map to the same log level, and any other level, Info included,
            // is logged as Info.
            switch (level)
            {
                case LoggingLevel.Debug:
                    VirtualAgentLog.Debug(msg);
                    break;
                case LoggingLevel.Warn:
                    VirtualAgentLog.Warn(msg);
                    break;
                case LoggingLevel.Error:
                    VirtualAgentLog.Error(msg);
                    break;
                default:
                    VirtualAgentLog.Info(msg);
                    break;
            }
        }

        /// <summary>
        /// Messages to the seeker and to the agent also need the session to be held, or they throw
        /// ArgumentException.
        /// </summary>
        public void SendIMToSeeker(int sessionId, string msg) => _api.SendIMToSeeker(Session(sessionId), msg);

        public void SendIMToAgent(int sessionId, string msg) => _api.SendIMToAgent(Session(sessionId), msg);

        /// <summary>
        /// A single card goes out in list layout.
        /// </summary>
        public void SendCardToSeeker(int sessionId, AdaptiveCard card) => SendCardsToSeeker(sessionId, new[] { card });

        public void SendCardsToSeeker(int sessionId, IEnumerable<AdaptiveCard> cards, bool carosel = false)
        {
            var session = Session(sessionId);
            // The carousel flag picks the "carousel" layout and otherwise "list", and each card is
            // converted to an attachment. Null cards throw before anything is sent.
            var attachments = new ChimeAttachmentData(carosel ? "carousel" : "list", cards.Select(c => c.ToAttachment()));
            // The send is not awaited: the method returns before delivery, and a failed send is
            // only logged, so the caller never learns of it.
            session.SendTextToSeeker(string.Empty, attachments).ContinueWith(t => Log.Error($"Session {sessionId}: unable to send cards", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Seeker changes (skill tags, seeker data, resolved tag, question text, agent tabs) all go
        /// through the API with the held session.
        /// </summary>
        public void AddSkillTags(int sessionId, List<string> seekerSkillTags) => _api.AddSkillTags(Session(sessionId), seekerSkillTags);

        public void UpdateSeekerData(int sessionId, Dictionary<string, string> seekerDataDictionary) => _api.UpdateSeekerData(Session(sessionId), seekerDataDictionary);

        public void SetSessionResolvedTag(int sessionId, bool isResolved) => _api.SetSessionResolvedTag(Session(sessionId), isResolved);

        public void AppendToQuestion(int sessionId, string textToAppend) => _api.AppendToQuestion(Session(sessionId), textToAppend);

        public void SendCustomTabToAgent(int sessionId, List<CustomTab> customTabs) => _api.SendCustomTabToAgent(Session(sessionId), customTabs);

        /// <summary>
        /// Each seeker reader below resolves the session anew, so if the session is released
        /// between two calls, the second one throws.
        /// </summary>
        public string GetSeekerFirstName(int sessionId) => _api.GetSeekerFirstName(Session(sessionId));

        public string GetSeekerLastName(int sessionId) => _api.GetSeekerLastName(Session(sessionId));

        public string GetSeekerEmail(int sessionId) => _api.GetSeekerEmail(Session(sessionId));

        public List<string> GetSeekerSkillTags(int sessionId) => _api.GetSeekerSkillTags(Session(sessionId));

        public string GetSeekerReferrerUrl(int sessionId) => _api.GetSeekerReferrerUrl(Session(sessionId));

        public string GetSeekerQuestion(int sessionId) => _api.GetSeekerQuestion(Session(sessionId));

        public bool IsWebVisitor(int sessionId) => _api.IsWebVisitor(Session(sessionId));

        public string GetSeekerSamAccountName(int sessionId) => _api.GetSeekerSamAccountName(Session(sessionId));

        /// <summary>
        /// Rollover checks come as a flag plus the queue URI or the session GUID, and each is read
        /// from the API separately.
        /// </summary>
        public bool IsFromRolloverQueue(int sessionId) => _api.IsFromRolloverQueue(Session(sessionId));

        public string GetUriOfQueueSeekerRolledOverFrom(int sessionId) => _api.GetUriOfQueueSeekerRolledOverFrom(Session(sessionId));

        public bool IsFromRolloverSession(int sessionId) => _api.IsFromRolloverSession(Session(sessionId));

        public string GetGuidOfSessionSeekerRolledOverFrom(int sessionId) => _api.GetGuidOfSessionSeekerRolledOverFrom(Session(sessionId));

        public string GetSeekerSipUri(int sessionId) => _api.GetSeekerSipUri(Session(sessionId));

        public string GetSeekerIpAddress(int sessionId) => _api.GetSeekerIpAddress(Session(sessionId));

        public string GetSeekerDisplayName(int sessionId) => _api.GetSeekerDisplayName(Session(sessionId));

        public List<RoutingRecord> GetRoutingHistory(int sessionId) => _api.GetRoutingHistory(Session(sessionId));

        /// <summary>
        /// Takes a queue ID, not a session ID, so no held session is needed.
        /// </summary>
        public List<string> GetExpertsSamAccountNamesInQueue(int queueId) => _api.GetExpertsLoginNamesInQueue(queueId);

        public string GetExpertEmailAddress(int sessionId) => _api.GetExpertEmailAddress(Session(sessionId));

        /// <summary>
        /// The two platform checks call static API methods but still go through a held session.
        /// </summary>
        public bool IsOnPrem(int sessionId) => VirtualAgentAPI.IsOnPrem(Session(sessionId));

        public bool IsOffice365(int sessionId) => VirtualAgentAPI.IsOffice365(Session(sessionId));
    }
}
