/*
 * Keeps the sessions of one queue as an immutable list that each change replaces with a new copy,
 * so readers always enumerate a fixed snapshot. Add and the two Remove overloads check the current
 * list first and then swap in the updated list under a lock. The state filters, counts, lookups
 * and disconnect methods all read the current Sessions value. LogActiveSessionsSnapshot writes a
 * debug table of that snapshot, using the queue's name and ID from the QueueInfo given at
 * construction.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.Utils;
using Chime.Utils.ConsoleTables;
using log4net;
using QueueBot.Interfaces;

namespace QueueBot.Core
{
    public class SessionList : ISessionList, ISessionCache
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private QueueInfo Info { get; }

        public SessionList(QueueInfo queueInfo)
        {
            // A null QueueInfo is rejected here because the logging methods read its name and ID
            // without checking.
            Info = queueInfo ?? throw new ArgumentNullException(nameof(queueInfo));
        }

        /// <summary>
        /// Taken only around the reassignment of Sessions, so two writers cannot both start from
        /// the same old list and lose one of their changes.
        /// </summary>
        private readonly object _sessionsLock = new object();

        /// <summary>
        /// Starts empty rather than null, so every query works before any session is added.
        /// </summary>
        public ImmutableList<ISession> Sessions { get; private set; } = ImmutableList<ISession>.Empty;

        public double AverageWaitTime
        {
            get
            {
                // Returns 0 for an empty list, since Average would throw on an empty sequence.
                if (!Sessions.Any())
                {
                    return 0;
                }

                // Mean of each session's elapsed wait in seconds: waits of 30 and 90 seconds give
                // 60.
                return Sessions.Average(s => s.WaitTime.Elapsed().TotalSeconds);
            }
        }
        
        /// <summary>
        /// Each read filters the current snapshot and builds a new list, so the result does not
        /// follow later changes.
        /// </summary>
        public ImmutableList<ISession> ConnectedSessions => Sessions.Where(s => s.State == SessionState.Connected).ToImmutableList();
        public int ConnectedSessionCount => Sessions.Count(s => s.State == SessionState.Connected);

        public ImmutableList<ISession> WaitingSessions => Sessions.Where(s => s.State == SessionState.Waiting).ToImmutableList();
        public int WaitingSessionCount => Sessions.Count(s => s.State == SessionState.Waiting);

        public int Count => Sessions.Count;

        public int ExpertConnectedSessionCount(int expertId)
        {
            // Sessions with no expert are skipped, so they never match any expertId.
            return Sessions.Count(qs => qs.Expert != null && qs.Expert.ID == expertId && qs.State == SessionState.Connected);
        }

        public void Add(ISession session)
        {
            // A session already in the list is ignored, so adding it twice leaves one entry.
            if (Sessions.Contains(session))
            {
                return;
            }

            lock (_sessionsLock)
            {
                Sessions = Sessions.Add(session);
            }
        }

        public void Remove(ISession session)
        {
            if (!Sessions.Contains(session))
            {
                return;
            }

            lock (_sessionsLock)
            {
                Sessions = Sessions.Remove(session);
            }
        }

        public void Remove(int seekerSessionID)
        {
            // Returns early when no session has this ID; otherwise every session with the ID is
            // removed, not just the first.
            if (!Sessions.Any(s => s.SessionID == seekerSessionID)) return;
            lock (_sessionsLock)
            {
                Sessions = Sessions.RemoveAll(s => s.SessionID == seekerSessionID);
            }
        }

        public void LogActiveSessionsSnapshot()
        {
            try
            {
                // An empty list logs nothing at all, not even the header.
                if (!Sessions.Any())
                    return;

                StringBuilder sb = new StringBuilder("\n" + new string('=', 100) + "\nDumping active sessions for queue " + Info.QueueName);
                sb.AppendLine("\nActive sessions: " + Sessions.Count.ToString());

                ConsoleTable ct = new ConsoleTable("Session ID", "Session Guid", "Started", "State", "Seeker", "Expert");

                foreach (ISession s in Sessions)
                {
                    // Start times are converted to local time for display, and a missing expert is
                    // shown as "n/a".
                    ct.AddRow(s.SessionID, s.SessionGuid, s.SessionStartedUtc.ToLocalTime(), s.State, s.Seeker.SeekerDN, s.Expert?.ExpertDN ?? "n/a");
                }

                sb.AppendLine(ct.ToMinimalString());
                Log.Debug(sb.ToString());
            }
            catch (Exception ex)
            {
                // Any failure while building the table is logged as a warning rather than thrown
                // to the caller.
                Log.Warn($"Error logging session list for queue ({Info.ID}) {Info.QueueName}", ex);
            }
        }

        public async Task DisconnectAllSessions()
        {
            // Starts Kill on every session in the current snapshot before waiting, so the sessions
            // shut down concurrently; if any of them fails, awaiting WhenAll rethrows the error.
            var tasks = Sessions.Select(session => session.Kill()).ToList();

            await Task.WhenAll(tasks.ToArray());
        }

        public async Task DisconnectAllSessionsForEndpoint(SipUri endpoint)
        {
            // Selects sessions whose Endpoint equals the given SipUri by its == operator, then
            // kills them concurrently.
            var tasks = Sessions.Where(s => s.Endpoint == endpoint).Select(session => session.Kill()).ToList();

            await Task.WhenAll(tasks.ToArray());
        }

        public async Task DisconnectSession(string sessionGuid)
        {
            var session = GetSession(sessionGuid);

            if (session != null)
                await (session?.Kill());
        }


        public ISession GetSession(string sessionGuid)
        {
            // The lookups return the first matching session, or null when none matches.
            return Sessions.FirstOrDefault(s => s.SessionGuid == sessionGuid);
        }

        public ISession GetSession(ChatID chatId)
        {
            return Sessions.FirstOrDefault(c => c.ChatID == chatId);
        }

        public ISession GetSession(int sessionId)
        {
            return Sessions.FirstOrDefault(s => s.SessionID == sessionId);
        }

        public System.Collections.Generic.IReadOnlyList<int> ConnectedSessionIds
            => ConnectedSessions.Select(s => s.SessionID).ToList();
    }
}
