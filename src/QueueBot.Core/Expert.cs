using System;
using System.Collections.Generic;
using System.Linq;
using Chime.Enums;
using DataLayer.DTOs;
using DataLayer.Eventing;
using Microsoft.Bot.Schema.Teams;
using QueueBot.Interfaces;

namespace QueueBot.Core
{
    /// <summary>
    /// An agent as the queue host knows him: settings from the database, presence, and the chats he is in (in any queue).
    /// </summary>
    public class Expert : IExpert
    {
        private readonly ActiveChatTracker _chats;

        /// <summary>
        /// Set runs before the tracker is created because the tracker's log lines read this
        /// expert's ID, name and URI.
        /// </summary>
        public Expert(ExpertRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }

            ID = record.ID;
            Set(record.Uri, record.Guid, record.IsAdmin, record.MaxChatsDay, record.MaxConcurrent, record.FirstName, record.LastName, record.Email, record.LoginName, record.BestMatchTags);
            ChatsToday = record.ChatsToday;
            _chats = new ActiveChatTracker(this);
        }

        public int ID { get; }

        public string Uri { get; private set; }

        public Guid Guid { get; private set; }

        public bool IsAdmin { get; private set; }

        public int MaxChatsDay { get; private set; }

        public int MaxConcurrentChats { get; private set; }

        public string FirstName { get; private set; }

        public string LastName { get; private set; }

        public string Email { get; private set; }

        /// <summary>
        /// If both names are empty or missing, Uri is used. FirstName "Ann" with no LastName gives
        /// "Ann" after Trim.
        /// </summary>
        public string ExpertDN => string.IsNullOrWhiteSpace($"{FirstName} {LastName}") ? Uri : $"{FirstName} {LastName}".Trim();

        public string LoginName { get; set; }

        public string GraphId { get; set; }

        public List<string> BestMatchTags { get; private set; }

        public int ChatsToday { get; set; }

        /// <summary>
        /// Starts as Unknown, so a new expert is unavailable until ChangePresence is called.
        /// </summary>
        public PresenceAvailability PresenceState { get; private set; } = PresenceAvailability.Unknown;

        /// <summary>
        /// Online presences in which an agent takes chats (not busy, away, do not disturb or offline).
        /// </summary>
        public bool Available => PresenceState == PresenceAvailability.Available || PresenceState == PresenceAvailability.Online || PresenceState == PresenceAvailability.AlwaysOnline;

        public int CurrentSeekerCount => _chats.Count;

        public IReadOnlyList<ExpertActiveSession> ActiveSessions => _chats.Sessions;

        public Dictionary<string, TeamsChannelAccount> TeamAccounts { get; } = new Dictionary<string, TeamsChannelAccount>();

        /// <summary>
        /// Called without a presence, it sets None and the expert becomes unavailable.
        /// </summary>
        public ExpertStatusChangedEventArgs ChangePresence(int queueId = -1, PresenceAvailability presenceState = PresenceAvailability.None)
        {
            PresenceState = presenceState;
            return new ExpertStatusChangedEventArgs(queueId, ID, Available, presenceState);
        }

        /// <summary>
        /// Copies profile fields only. ID, ChatsToday, GraphId, TeamAccounts, presence and the
        /// active chats keep their current values.
        /// </summary>
        public void Update(IExpert newExpert)
        {
            Set(newExpert.Uri, newExpert.Guid, newExpert.IsAdmin, newExpert.MaxChatsDay, newExpert.MaxConcurrentChats, newExpert.FirstName, newExpert.LastName, newExpert.Email, newExpert.LoginName, newExpert.BestMatchTags);
        }

        /// <summary>
        /// The reason decides whether the chat is added or removed. func sees the args only after
        /// the tracker has applied them, and is skipped if Update throws.
        /// </summary>
        public void IncrementCurrentSeekerCount(Action<ExpertConcurrentSeekerChangedEventArgs> func, int queueId, int sessionId, ConcurrentChatChangeReason reason)
        {
            var args = new ExpertConcurrentSeekerChangedEventArgs(ID, queueId, sessionId, reason);
            _chats.Update(args);
            func?.Invoke(args);
        }

        public void IncrementCurrentSeekerCount(ExpertConcurrentSeekerChangedEventArgs args)
        {
            _chats.Update(args);
        }

        public void SetCurrentSeekerCount(int newCount)
        {
            _chats.SetCount(newCount);
        }

        public void RemoveAllChatsWithQueue(int queueID)
        {
            _chats.RemoveAllForQueue(queueID);
        }

        /// <summary>
        /// Forgets the chats that are not among the queue's active sessions any more.
        /// </summary>
        public void Reconcile(List<Tuple<int, SessionState>> activeSessions)
        {
            var active = new HashSet<int>(activeSessions.Select(s => s.Item1));
            // Sessions is a copy, so the loop may update the tracker.
            foreach (var session in _chats.Sessions.Where(s => !active.Contains(s.SessionID)))
            {
                _chats.Update(new ExpertConcurrentSeekerChangedEventArgs(ID, session.QueueID, session.SessionID, ConcurrentChatChangeReason.ChatEnded));
            }
        }

        public override string ToString()
        {
            return ExpertDN;
        }

        private void Set(string uri, Guid guid, bool isAdmin, int maxChatsDay, int maxConcurrent, string firstName, string lastName, string email, string loginName, List<string> bestMatchTags)
        {
            Uri = uri;
            Guid = guid;
            IsAdmin = isAdmin;
            MaxChatsDay = maxChatsDay;
            MaxConcurrentChats = maxConcurrent;
            FirstName = firstName;
            LastName = lastName;
            Email = email;
            LoginName = loginName;
            // Keeps BestMatchTags non-null.
            BestMatchTags = bestMatchTags ?? new List<string>();
        }
    }
}
