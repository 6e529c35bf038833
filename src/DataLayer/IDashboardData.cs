/*
 * Declares SessionStateFilter and IDashboardData. SessionStateFilter is a bit set of session
 * states, with combined masks and many alias names. IDashboardData is the contract for reading
 * session lists, session details, seeker histories and agent availability, and for writing
 * ratings, comments, tags and resolution. Many list queries take a list of queue ids, a date range
 * and a SessionStateFilter that defaults to All (0). Sessions are addressed both by integer id and
 * by string guid, and GetSessionGuid maps an id to its guid.
 */
using DataLayer.DTOs;
using DataLayer.DTOs.Admin;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Expert;
using DataLayer.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DataLayer.DTOs.Report;
using Newtonsoft.Json.Linq;
using Chime.Enums;
using Newtonsoft.Json;
using SessionComment = DataLayer.DTOs.Expert.SessionComment;
using SessionTag = DataLayer.DTOs.Admin.SessionTag;

namespace DataLayer
{
    /// <summary>
    /// Each base state from Waiting (1) to PreChatVirtualAgent (512) has its own power of two, so
    /// states can be combined into one filter.
    /// </summary>
    [Flags]
    public enum SessionStateFilter
    {
        /// <summary>
        /// All is 0, the empty set of bits. Any, NoFilter, Total, Unknown and Declined are aliases
        /// that share this value.
        /// </summary>
        All = 0,
        Waiting = 1,
        Connected = 2,
        Dropped = 4,
        TimedOut = 8,
        Disconnected = 16,
        Completed = 32,
        RolledOver = 64,
        QueueUnavailable = 128,
        Deflected = 256,
        PreChatVirtualAgent = 512,
        /// <summary>
        /// The combined masks add distinct bits, which gives the same result as a bitwise OR. For
        /// example, DeflectedCompleted is 256 + 32 = 288.
        /// </summary>
        DeflectedCompleted = Deflected + Completed,
        WaitingConnected = Waiting + Connected,
        DroppedTimedOut = Dropped + TimedOut,
        ConnectedCompleted = Connected + Completed,
        /// <summary>
        /// AcceptanceRate is 2 + 4 + 8 + 32 = 46, so it leaves out Waiting and Disconnected as well
        /// as every state from RolledOver up.
        /// </summary>
        AcceptanceRate = Connected + Dropped + TimedOut + Completed,
        /// <summary>
        /// The lowercase aliases share the capitalised values, so a case-sensitive Enum.Parse
        /// accepts both spellings. For example, "waiting" and "Waiting" both give 1, and
        /// waiting_connected gives 3.
        /// </summary>
        all = All, waiting = Waiting, connected = Connected, dropped = Dropped, timedout = TimedOut, disconnected = Disconnected,
        completed = Completed, rolledOver = RolledOver, queueUnavailable = QueueUnavailable, deflected = Deflected,
        prechat = PreChatVirtualAgent, waiting_connected = WaitingConnected,
        Any = All, NoFilter = All, Total = All, Unknown = All, Declined = All,
        /// <summary>
        /// Closed and NoAnswer both equal Completed (32) and Expert equals Connected (2), so one
        /// value can print under any of its names.
        /// </summary>
        Expert = Connected, Closed = Completed, NoAnswer = Completed,
        AnsweredOrAdded = ConnectedCompleted, Accepted = ConnectedCompleted,
        Abandoned = DroppedTimedOut, Unconnected = DroppedTimedOut,
        Transferred = RolledOver, AutoDeflected = Deflected,
        InProgress = WaitingConnected,
        /// <summary>
        /// EntryDequeued is the sum of every base state except Waiting, Connected and
        /// PreChatVirtualAgent: 4 + 8 + 16 + 32 + 64 + 128 + 256 = 508.
        /// </summary>
        EntryDequeued = Dropped + TimedOut + Disconnected + Completed + RolledOver + QueueUnavailable + Deflected
    }

    /// <summary>
    /// Implementers must also supply the members of IAgentAvailabilityData.
    /// </summary>
    public interface IDashboardData: IAgentAvailabilityData
    {
	    QueueStatus GetQueueStatus(int queueID);
        List<DashboardQueueExpert> GetQueueExperts(int queueId);
        List<SessionStates> GetSessionStates(int queueId, DateTime startDate);
        List<DateTime> GetStartTimesForSessionsBetween(int queueId, DateTime startTime, DateTime endTime);
        List<string> GetSessionQuestions(int queueId, DateTime startTime, DateTime endTime);
        /// <summary>
        /// When the filter is omitted it is All (0), the value that is also named NoFilter.
        /// </summary>
        List<QueueSessionDetails> GetQueueSessionDetails(List<int> queueIds, DateTime startDate, DateTime endDate, SessionStateFilter filter = SessionStateFilter.All);
        List<QueueSessionDetails> GetUnresolvedSessionDetails(List<int> queueIds, DateTime startDate, DateTime endDate);
        List<QueueSessionDetails> GetResolvedSessionDetails(List<int> queueIds, DateTime startDate, DateTime endDate);
        List<QueueSessionDetails> GetQueueSessionDetailsWithTags(List<int> queueIds, DateTime startDate, DateTime endDate, SessionStateFilter filter = SessionStateFilter.All);
        /// <summary>
        /// This overload takes an expression tree, which a LINQ provider can translate into its
        /// query instead of running it in memory.
        /// </summary>
        List<QueueSessionDetails> GetQueueSessionDetailsWithTags(List<int> queueIds, DateTime startDate, DateTime endDate, SessionStateFilter filter, Expression<Func<Session, bool>> predicate);
        List<QueueSessionDetails> GetQueueSessionDetailsDeclined(List<int> queueIds, DateTime startDate, DateTime endDate);
        List<QueueSessionDetails> GetQueueSessionDetailsWithRating(List<int> queueIds,
            DateTime startDate, DateTime endDate);
        List<QueueSessionDetails> GetQueueSessionDetailsWithSessionComments(List<int> queueIds, DateTime startDate, DateTime endDate);
        SessionToolsData GetSessionData(string sessionGuid);
        void SetSessionSeekerDataJson(int sessionId, string jsonSeekerData);
        void AddSeekerCommentRatingForSession(string sessionGuid, int rating, string comment);
        void AddSeekerCommentRatingForSession(int sessionId, int rating, string comment);
        void AddSeekerCommentForSession(int sessionID, string comment);
        void AddSeekerRatingForSession(int sessionID, int rating);
        SessionTag TagSession(string sessionGuid, int tagId);
        SessionTag RemoveSessionTag(string sessionGuid, int tagId);
        SessionComment AddExpertComment(string sessionGuid, string commentText, int expertId);
        SessionComment EditExpertComment(string sessionGuid, int commentId, string commentText, int expertId);
        SessionComment DeleteExpertComment(string sessionGuid, int commentId, int expertId);
        void ResolveSession(string sessionGuid, bool isResolved);
        void ResolveSession(int sessionId, bool isResolved);
        /// <summary>
        /// Keyed by a session id, while GetSeekerChatHistory and SeekerChatsOverTime take a seeker
        /// id. queueId defaults to -1, the same default used by SeekerChatsOverTime and
        /// GetSeekerInfo.
        /// </summary>
        List<SessionDetails> GetSeekerHistory(int sessionID, int queueId = -1, bool all = false, int count = -10);
        List<SeekerChatHistoryItem> GetSeekerChatHistory(int seekerID, int queueID);
        List<SeekerChatHistoryItem> QuerySeekerChatHistory(int seekerID, int queueID, string queryKeywords);
        string GetSessionExpertEmail(int sessionId);
        SessionDetails GetSessionDetails(int sessionID);
        SessionDetails GetSessionDetails(string sessionGuid);
        string GetSessionGuid(int sessionID);
        List<DateTime> SeekerChatsOverTime(int seekerID, int queueID = -1);
        /// <summary>
        /// start and end are nullable, so a search can leave either bound of the range open to the
        /// implementation.
        /// </summary>
        List<QueueSessionDetails> SearchSessions(int queueId, string seekerEmail, int sessionID, DateTime? start, DateTime? end);
        SeekerInfo GetSeekerInfo(string seekerEmail, int queueId = -1);
        SeekerInfo GetSeekerInfo(int seekerID, int queueId = -1);
        int ExpertsConnectedInQueue(int queueID);
        int ConnectedSessionsForExpertInQueue(int queueId, int expertId);
        string TryGetRolloverSessionGuid(string sessionGuid);
        List<DashboardAgent> GetDashboardAgents(int queueId);
        List<ExpertQueueAvailabilityRecord> AvailabilityHistoryForAgentInQueue(int queueID, int userID, DateTime start, DateTime stop);
        List<int> GetParticipatingAgentsForSession(int sessionId);
        bool AlreadyRated(int sessionId);
        List<QueueSessionDetails> GetQueueSessionDetailsNetworkError(List<int> queueIds, DateTime startDate, DateTime endDate);
        /// <summary>
        /// Unlike the Expression overload, this one takes a compiled Func, which can only be run in
        /// memory against Session objects.
        /// </summary>
        List<QueueSessionDetails> GetQueueSessionDetailsWithTags2(List<int> queueIds, DateTime startDate, DateTime endDate, SessionStateFilter filter, Func<Session,bool> predicate);

    }
}
