using Chime.Enums;
using DataLayer.DTOs;
using DataLayer.DTOs.Alert;
using Microsoft.Bot.Schema.Teams;
using System;
using System.Collections.Generic;

namespace QueueBot.Interfaces
{
    /// <summary>
    /// Presence, capacity and session bookkeeping for one agent. Per their notes, the seeker-count
    /// members are meant to be driven only by the expert pool.
    /// </summary>
    public interface IExpert : ISysVarExpert //maps to TS IExpert
    {
        bool IsAdmin { get; }

        /// <summary>
        /// The graph id (Teams GUID) for this agent
        /// </summary>
        string GraphId { get; set; }

        /// <summary>
        /// Maximum chats allowed for this user per day.
        /// </summary>
        int MaxChatsDay { get; }
        /// <summary>
        /// Maximum number of concurrent chats allowed for this agent.
        /// </summary>
        int MaxConcurrentChats { get; }
        /// <summary>
        /// Unique identifier for this user.
        /// </summary>      
        Guid Guid { get; }
        /// <summary>
        /// Best match tags for the expert
        /// Same as those in database
        /// </summary>
        List<string> BestMatchTags { get; }
        /// <summary>
        /// Login name for the expert.
        /// </summary>
        string LoginName { get; set; }
        /// <summary>
        /// Current number of active sessions,  for this user
        /// </summary>
        int CurrentSeekerCount { get; }
        /// <summary>
        /// gets a read only list containing sessionpackages for each active session this exper has.
        /// </summary>
        IReadOnlyList<ExpertActiveSession> ActiveSessions { get; }
        /// <summary>
        /// specifies if expert is available to take a chat.  offline, busy, Do Not Disturb experts will be not fall into this category.
        /// </summary>
        bool Available { get; }
        /// <summary>
        /// set the number chats today.  should be called upon Expert being added to the service.
        /// </summary>
        int ChatsToday { get; set; }
        /// <summary>
        /// gets the most recent expert's state
        /// </summary>
        PresenceAvailability PresenceState { get; }
        /// <summary>
        /// changes expert state
        /// </summary>
        /// <param name="presence"></param>
        ExpertStatusChangedEventArgs ChangePresence(int queueId = -1, PresenceAvailability presenceState = PresenceAvailability.None);
        /// <summary>
        /// updates the expert with the change - queue changes junk
        /// </summary>
        /// <param name="newExpert"></param>
        void Update(IExpert newExpert);
        /// <summary>
        /// increments expert seeker count.  called from expert pool.  Exposed in order to preserve synchronicity, it is sent to pool to do atomically and synchronously
        /// because fetching the live instance is always true.  This is a change from the IM frame work where fetching an instance from pool served to lock 
        /// a pool of experts
        /// </summary>
        void IncrementCurrentSeekerCount(Action<ExpertConcurrentSeekerChangedEventArgs> func, int queueId, int sessionId, ConcurrentChatChangeReason reason);
        /// <summary>
        /// Overload taking a prepared event; the other overload builds one from queue, session and
        /// reason.
        /// </summary>
        void IncrementCurrentSeekerCount(ExpertConcurrentSeekerChangedEventArgs args);
        /// <summary>
        /// should only be called from the Expert pool.  It is public, because it main air within this namespace, namely, Expert List.
        /// The pool remains the only in control, because all expert tracking, including beginning of session, and session end, is done within expert pool
        /// </summary>
        /// <param name="newCount"></param>
        void SetCurrentSeekerCount(int newCount);
        /// <summary>
        /// Remove has that are related to queueID.  Mainly an Expert must be freed up of his allocation, so that he is freed to take another session
        /// </summary>
        /// <param name="queueID"></param>
        void RemoveAllChatsWithQueue(int queueID);
        /// <summary>
        /// Reconciles a expert against known lists of sessions.   Since App server can go down in management of agentsessions eg (connected, or waiting to be connected with an agent.)
        /// the chime database provide an accurate snapshot of active sessions for the queue.   In order for the current sessioncounts of experts to stay in alignment,
        /// the sessioncounts of experts are reconciled against active sessions of the queue, as a way to ensure integrity of agent session counts.   The session has obviously already be reconciled
        /// against the database.
        /// </summary>
        /// <param name="activeSessions"></param>
        void Reconcile(List<Tuple<int, SessionState>> activeSessions);

        Dictionary<string, TeamsChannelAccount> TeamAccounts { get; }
    }
}
