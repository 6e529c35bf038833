using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Chime.Enums;
using log4net;
using QueueBot.Base;
using QueueBot.Interfaces;
using QueueBot.Teams;

namespace ChimeSH
{
    /// <summary>
    /// In-memory session records per queue, built from session state change events. The counts are
    /// read from here, most with an age cutoff, rather than from the database.
    /// </summary>
    public class SessionCache : ISessionCache
    {
        /// <summary>
        /// Dictionary is keyed by queueid.  Each value is the list of sessions associated with a queue (empty by default)
        /// </summary>
        private readonly ConcurrentDictionary<int, List<SessionCacheRecord>> _sessionsByQueue =
            new ConcurrentDictionary<int, List<SessionCacheRecord>>();

        private static readonly ILog Log =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Lazy&lt;T&gt; creates the instance thread-safely by default, so one instance exists even
        /// with concurrent first use.
        /// </summary>
        private static readonly Lazy<SessionCache> Lazy = new Lazy<SessionCache>(() => new SessionCache());

        public static SessionCache Instance => Lazy.Value;

        /// <summary>
        /// This should be some low level lock for SessionCache that is used in all public methods
        /// that modify (everything but the getters)
        /// </summary>
        private readonly object _syncRoot = new object();

        private SessionCache()
        {

        }

        internal List<SessionCacheRecord> AllSessions
        {
            // Returns a copy so callers can enumerate it outside the lock.
            get { lock (_syncRoot) return _sessionsByQueue.Values.SelectMany(s => s).ToList(); }
        }

        public void Update(SessionStateChangedEventArgs args)
        {
            lock (_syncRoot)
            {
                // update session removal from cache, continue after
                try
                {
                    // Clean-up for a Left event runs whether or not the session is cached.
                    if (args.CurrentState == SessionState.Left)
                    {
                        QueueConnectionMap.Instance.Remove(new ChatID(args.SeekerConversationID));
                        QueueConnectionMap.Instance.RemoveAllForSession(args.SessionID);
                        SeekerDataQueue.ClearSeekerData(args.SeekerConversationID);
                        IpcPipes.Instance.PushSeekerData(args.SeekerConversationID, null);
                    }
                    // The first event for a queue creates its list.
                    if (!_sessionsByQueue.ContainsKey(args.QueueID))
                    {
                        _sessionsByQueue[args.QueueID] = new List<SessionCacheRecord>();
                    }

                    var cachedSession =
                        _sessionsByQueue[args.QueueID].FirstOrDefault(s => args.SessionGuid == s.SessionGuid);
                    if (cachedSession != null)
                    {
                        // The switch below uses the event's state even when Update dropped the
                        // event as older than the record.
                        cachedSession.Update(args);

                        switch (args.CurrentState)
                        {
                            case SessionState.Abandoned:
                            case SessionState.Left:
                                // Abandoned and Left are final states, so the record leaves the
                                // cache.
                                _sessionsByQueue[args.QueueID].Remove(cachedSession);
                                ConversationSink.Instance.ClearActivitiesForSessionId(args.SessionID);
                                break;
                            case SessionState.ExpertConnecting:
                            case SessionState.OnHold:
                            case SessionState.SeekerConnecting:
                            case SessionState.Transferring:
                            case SessionState.ExpertReconnecting:
                                ConversationSink.Instance.ClearActivitiesForSessionId(args.SessionID);
                                break;
                            default:
                                break;
                        }
                    }
                    else if (args.CurrentState != SessionState.Left)
                    {
                        // this is a new session, we only need to cache new records if it is new and 
                        // doesn't have a final status.
                        // note that we don't add the session if the SessionState is Left... This is because we 
                        // would miss the Waiting (in-queue) state and then we would end up marking this left record as "waiting"
                        _sessionsByQueue[args.QueueID].Add(new SessionCacheRecord(args));
                    }
                }
                catch (Exception e)
                {
                    // Logged and swallowed, so a bad event does not reach the caller.
                    Log.Error("Exception in " + e.TargetSite.Name, e);
                }
            }
        }

        public void Initialize()
        {
            // NOTE: This typically can be done when sessionstatewatcher is created, it is here for internal reasons.
            // (we would like a single "initialize" method on our cache class)
        }

        /// <summary>
        /// Replaces the queue's list, dropping all its records; called when a queue host starts or
        /// stops.
        /// </summary>
        public void EnsureCountsAreZerod(int queueId)
        {
            _sessionsByQueue[queueId] = new List<SessionCacheRecord>();
        }

        public int WaitingSessionCount(int queueId)
        {
            lock (_syncRoot)
            // is there anything that would cause the cache to have no entry for a valid queue?
            if (_sessionsByQueue.ContainsKey(queueId))
            {
                // Only records updated in the last 2 hours count: at 12:00 UTC a Waiting record
                // last updated at 09:59 is ignored.
                var cutoffTime = DateTime.UtcNow.AddHours(-2);

                // return all sessions where they have a cached SessionState of Waiting for the given queue
                return _sessionsByQueue[queueId].Count(s => IsWaiting(s) && s.LastUpdatedUtc > cutoffTime);
            }
            else
            {
                return 0;
            }
        }

        private static bool IsWaiting(SessionCacheRecord s)
        {
            return s.CurrentState == SessionState.Waiting
                   || s.CurrentState == SessionState.WaitingTimeoutExceeded
                   || s.CurrentState == SessionState.WaitingEstimateExceeded
                   || s.CurrentState == SessionState.VirtualAgentWaiting;
        }

        public int ConnectedSessionCount(int queueId)
        {
            lock (_syncRoot)
            // is there anything that would cause the cache to have no entry for a valid queue?
            if (_sessionsByQueue.ContainsKey(queueId))
            {
                // Connected sessions use a 4 hour cutoff instead of the 2 hours used for waiting
                // ones.
                var cutoffTime = DateTime.UtcNow.AddHours(-4);

                // return all sessions where they have a cached SessionState of Connected for the given queue
                return _sessionsByQueue[queueId].Count(s => s.CurrentState == SessionState.Connected
                                                            && s.LastUpdatedUtc > cutoffTime);
            } else
            {
                return 0;
            }
        }

        public int ActiveSessionCount(int queueId, SipUri dispatcherUri)
        {
            lock (_syncRoot)
            // is there anything that would cause the cache to have no entry for a valid queue?
            if (_sessionsByQueue.ContainsKey(queueId))
            {
                // return all sessions where they have a cached SessionState of Connected and either have been waiting or connected 
                return _sessionsByQueue[queueId].Count(s => s.Endpoint == dispatcherUri
                                                            && (s.CurrentState == SessionState.Connected ||

                                                                s.CurrentState == SessionState.Waiting
                                                                || s.CurrentState == SessionState.WaitingTimeoutExceeded
                                                                || s.CurrentState == SessionState.WaitingEstimateExceeded
                                                                || s.CurrentState == SessionState.VirtualAgentWaiting));
            }
            else
            {
                return 0;
            }
        }
        public int TotalSessionCount(int queueId)
        {
            lock (_syncRoot)
            // is there anything that would cause the cache to have no entry for a valid queue?
            if (_sessionsByQueue.ContainsKey(queueId))
            {
                // Any state counts, within the same 4 hour cutoff as connected sessions.
                var cutoffTime = DateTime.UtcNow.AddHours(-4);

                // return all sessions where don't allow the last updated time to go too far back.
                return _sessionsByQueue[queueId].Count(s => s.LastUpdatedUtc > cutoffTime);
            }
            else
            {
                return 0;
            }
        }

        public IReadOnlyList<int> ConnectedSessionIds
        {
            get
            {
                lock (_syncRoot)
                    return _sessionsByQueue.SelectMany(q => q.Value
                            .Where(s => s.CurrentState == SessionState.Connected)
                            .Select(s => s.SessionID))
                        .ToList();
            }
        }

        public SessionState? GetSessionState(int queueId, int sessionId)
        {
            lock (_syncRoot)
            {
                if (!_sessionsByQueue.TryGetValue(queueId, out var q))
                    return null;
                // Null when the queue has no list or the session is not cached.
                return q.FirstOrDefault(s => s.SessionID == sessionId)?.CurrentState;
            }
        }

        /// <summary>
        /// Searches every queue and returns the first match; the order in which queues are searched
        /// is not defined.
        /// </summary>
        public SessionState? GetSessionState(int sessionId)
        {
            lock (_syncRoot)
            foreach(var q in _sessionsByQueue.Values)
            {
                var item = q.FirstOrDefault(s => s.SessionID == sessionId);

                if (item != null)
                {
                    return item.CurrentState;
                }
            }

            return null;
        }

        /// <summary>
        /// Only rows the database reports as VirtualAgentWaiting take the cached state; other rows,
        /// and sessions the cache does not know, keep the database value. Each row takes the lock
        /// separately.
        /// </summary>
        public void PatchMonitorSessionStates(List<DataLayer.DTOs.Monitoring.MonitorSession> sessions)
        {
            foreach (var session in sessions)
            {
                var state = GetSessionState(session.QueueId, session.SessionID);

                // Unfortunately, SQL Azure database session state always have delay and
                // kiosk session (auto answer messages), or witholding PSTN sessions.
                // This hack will be valid if SQL Azure is not used or optimized better in future.
                if (state.HasValue && 
                    session.SessionState == SessionState.VirtualAgentWaiting)
                {
                    session.SessionState = state.Value;
                }
            }
        }

        /// <summary>
        /// Session identity, queue and endpoint are fixed at construction; only state and timestamp
        /// change.
        /// </summary>
        internal class SessionCacheRecord
        {
            public string SessionGuid { get; }
            public SessionState CurrentState { get; private set; }
            public int QueueID { get; }
            public DateTime LastUpdatedUtc { get; private set; }
            public SipUri Endpoint { get; }
            public int SessionID { get; }
            private static readonly ILog Log =
                LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

            public SessionCacheRecord(SessionStateChangedEventArgs args)
            {
                SessionGuid = args.SessionGuid;
                CurrentState = args.CurrentState;
                QueueID = args.QueueID;
                Endpoint = args.Endpoint;
                Log.Debug($"new SessionCacheRecord: {this}");
                LastUpdatedUtc = args.TimestampUTC;
                SessionID = args.SessionID;
            }

            public void Update(SessionStateChangedEventArgs args)
            {
                if (args.SessionGuid != SessionGuid)
                {
                    // Update is only valid for the record with the same session GUID.
                    throw new ArgumentException("Update event for wrong session!", nameof(args));
                }

                // An event older than the record is ignored; one with an equal timestamp is
                // applied.
                if (LastUpdatedUtc > args.TimestampUTC)
                {
                    Log.Warn($"Current session record has newer timestamp: {this} \r\n\tthan received update: {new SessionCacheRecord(args)}");
                    return;
                }

                // Captured before the change for the before and after debug line.
                var oldString = $"Updating SessionCacheRecord: \r\n\t{this}";
                CurrentState = args.CurrentState;
                LastUpdatedUtc = args.TimestampUTC;
                Log.Debug($"{oldString} to \r\n\t{this}");
            }

            public override string ToString()
            {
                return $"GUID = {SessionGuid}, SessionID={SessionID} Queue={QueueID}, Endpoint={Endpoint} State={CurrentState} TimestampUTC={LastUpdatedUtc:o}";
            }
        }
    }
}
