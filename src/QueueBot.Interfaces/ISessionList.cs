/*
 * Contract for a queue's session store, extending ISessionCache: it exposes connected and waiting
 * sessions as immutable lists with counts, adds and removes sessions, and disconnects one session,
 * all sessions, or those on a given endpoint.
 */
using DataLayer.DTOs;
using System.Collections.Immutable;
using Chime.Enums;
using System.Threading.Tasks;

namespace QueueBot.Interfaces
{
    public interface ISessionList : ISessionCache
    {
        double AverageWaitTime { get; }
        ImmutableList<ISession> ConnectedSessions { get; }
        int ConnectedSessionCount { get; }
        ImmutableList<ISession> WaitingSessions { get; }
        int WaitingSessionCount { get; }
        int Count { get; }

        int ExpertConnectedSessionCount(int expertId);
        void Add(ISession session);
        void Remove(ISession session);
        /// <summary>
        /// Removal also works by integer session ID alone.
        /// </summary>
        void Remove(int seekerSessionID);
        void LogActiveSessionsSnapshot();
        Task DisconnectAllSessions();
        Task DisconnectAllSessionsForEndpoint(SipUri endpoint);
        Task DisconnectSession(string sessionGuid);
        /// <summary>
        /// A session can be found by GUID string, chat ID or integer session ID.
        /// </summary>
        ISession GetSession(string sessionGuid);
        ISession GetSession(ChatID chatId);
        ISession GetSession(int sessionId);
    }
}
