/*
 * Hands out and tracks the bot identities that agents chat through, so that each of an agent's
 * concurrent chats goes through a different bot and the agent's total stays under
 * MaxConcurrentChats. Sign-in does not contact any service: an alias counts as a usable bot when
 * its Uri parses as a GUID, and it is then stored in AdditionalEndpoints. GetAvailableAlias adds
 * an agent/bot/session record to a list that is shared under one lock. The release methods remove
 * those records again. RemoveSession, ClearAliases and ReleaseAlias(int, int) copy the matching
 * records under the lock, then hand each one to ReleaseAlias, which takes the lock again.
 */
using Chime.Enums;
using Chime.Utils.ConsoleTables;
using DataLayer.DTOs.Alert;
using log4net;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using Nito.AsyncEx;
using QueueBot.Base;
using QueueBot.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace QueueBot.Teams
{
    public class TeamsAliasManager : AliasDispatcherManagerBase<QueueLoginCredentials, TeamsQueueListener>
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //BotID, ExpertID, SessionToken
        private readonly List<BotAgentSessionTrackRecord> _activeBotAgentSessions = new List<BotAgentSessionTrackRecord>();
        private readonly object _botAgentSessionsLock = new object();

        public TeamsAliasManager(TeamsQueueListener listener) : base(listener)
        {
        }

        public override Task<QueueLoginCredentials> SignInAliasDispatcher(QueueLoginCredentials aliasCred)
        {
            if (aliasCred == null)
            {
                return null;
            }

            //Make sure we tell the restart manager that we are restarting this alias
            AliasRestartManager.RegisterStartAttempt(aliasCred.Uri);
            // The finally block unregisters the start attempt on both the error return and the
            // success return.
            try
            {
                //Teams bots don't have an sign in process tied to them, but we can check that
                //there is a credential available
                var isGuid = Guid.TryParse(aliasCred.Uri, out var parsedGuid);
                if (!isGuid)
                {
                    PushError(aliasCred.Uri, AliasDispatcherHealth.Error(aliasCred.Uri, new InvalidOperationException("Alias dispatcher is not a BotFramework bot")));
                    return Task.FromResult<QueueLoginCredentials>(null);
                }

                ClearError(aliasCred.Uri);
                return Task.FromResult(aliasCred);
            }
            finally
            {
                //always mark this alias as done restarting
                AliasRestartManager.UnregisterStartAttempt(aliasCred.Uri);
            }

        }

        /// <summary>
        /// Each alias is checked, and failed ones come back as null and are dropped. TryAdd keeps
        /// an entry already stored under the same Uri. Listeners get one state-change event after
        /// all aliases are merged.
        /// </summary>
        public override async Task SignInAllAliasDispatchers()
        {
            var aliasCreds = await Task.WhenAll(Listener.AliasCreds.Select(SignInAliasDispatcher));

            //Merge the collections and push out an event
            foreach (var alias in aliasCreds.Where(a => a != null))
            {
                AdditionalEndpoints.TryAdd(alias.Uri, alias);
            }

            OnAliasStateChanged();
        }

        public override async Task ShutdownAlias(QueueLoginCredentials endpoint)
        {
            // SetAvailability is a no-op here, so shutdown completes at once.
            await SetAvailability(false, endpoint);
        }

        public override Task SetPersonalNote(string noteText)
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Health is judged only by whether the URI parses as a GUID; no connection is tested.
        /// </summary>
        public override AliasDispatcherHealth GetStatus(SipUri uri)
        {
            var isGuid = Guid.TryParse(uri.ToString(), out var parsedGuid);
            if (!isGuid)
            {
                return new AliasDispatcherHealth
                {
                    URI = uri,
                    State = AliasState.Error,
                    Details = "Alias dispatcher is not a BotFramework bot"
                };
            }
            //Some default state checks
            return new AliasDispatcherHealth()
            {
                URI = uri.ToString(),
                State = AliasState.Up,
                Details = "Endpoint is connected"
            };
        }

        public override Task SetAvailability(bool online, QueueLoginCredentials endpoint)
        {
            return Task.FromResult(0);
        }

        private int ActiveChatCountForAgent(int expertId)
        {
            lock (_botAgentSessionsLock)
            {
                // Counts the agent's records across all bots, matching by agent ID.
                return _activeBotAgentSessions.Count(s => s.Agent.ID == expertId);
            }
        }

        private bool AgentHasChatWithBot(IExpert agent, SipUri botId)
        {
            // Callers at the assignment loop already hold this lock. C# locks are reentrant on the
            // same thread, so taking it again here does not block.
            lock (_botAgentSessionsLock)
            {
                return _activeBotAgentSessions.Any(s => s.BotUri == botId && Equals(s.Agent, agent));
            }
        }

        /// <summary>
        /// Returns null in two cases: when the agent has reached MaxConcurrentChats, and when every
        /// candidate bot already carries a chat with this agent. On every return path
        /// activeSessionIds lists the session ids of all of the agent's records. For example, say
        /// MaxConcurrentChats is 2 and the agent has session 5 through the listener's bot. A call
        /// for session 6 passes the cap check, skips that bot, and records the first additional
        /// endpoint. activeSessionIds is then [5, 6].
        /// </summary>
        public MicrosoftAppCredentials GetAvailableAlias(int expertID, int sessionId,
            out List<int> activeSessionIds)
        {
            var expert = Listener.Queue.ExpertList[expertID];
            if (expert == null)
            {
                throw new InvalidOperationException($"No agent with id {expertID}");
            }

            // This count is taken in its own lock and is not repeated inside the assignment lock
            // below.
            if (ActiveChatCountForAgent(expertID) >= expert.MaxConcurrentChats)
            {
                lock (_botAgentSessionsLock)
                {
                    var recs = _activeBotAgentSessions.Where(r=>Equals(r.Agent, expert)).ToList();
                    var records = recs
                        .Aggregate(string.Empty, (s, record) => s + $"\t{record}\r\n");
                    Log.Warn($"Agent {expert.Uri} already has {expert.MaxConcurrentChats} chats active\r\n" + records);
                    activeSessionIds = _activeBotAgentSessions.Where(r => Equals(r.Agent, expert)).Select(r => r.SessionID).ToList();
                }
                return null;
            }

            // The candidates are the listener's own bot, stored with a null credential, plus every
            // signed-in additional endpoint. GetBotCredentials spots the own bot by its key, not
            // by the value.
            var creds = new Dictionary<SipUri, QueueLoginCredentials>
            {
                [Listener.BotId] = null
            };
            foreach (var a in AdditionalEndpoints)
                creds.Add(a.Key, a.Value);

            foreach (var alias in creds)
            {
                lock (_botAgentSessionsLock)
                {
                    // The check and the Add share one lock hold, so no other thread can give this
                    // agent the same bot in between.
                    if (!AgentHasChatWithBot(expert, alias.Key))
                    {
                        var rec = new BotAgentSessionTrackRecord(alias.Key, expert, sessionId);

                        Log.Debug($"Assigning alias {rec.BotUri} to expert {rec.Agent.Uri} for session {sessionId}");
                        _activeBotAgentSessions.Add(rec);
                        activeSessionIds = _activeBotAgentSessions.Where(r => Equals(r.Agent, expert)).Select(r => r.SessionID).ToList();
                        return GetBotCredentials(alias);
                    }
                }
            }

            // Reached when the agent is under the cap but already chats through every candidate
            // bot.
            lock (_botAgentSessionsLock)
            {
                var activeAgentSessions = _activeBotAgentSessions.Where(r => Equals(r.Agent, expert)).ToList();
                var records = activeAgentSessions
                    .Aggregate(string.Empty, (s, record) => s + $"\t{record}\r\n");
                Log.Warn($"Agent {expert.Uri} has chats active\r\n{records}");
                activeSessionIds = _activeBotAgentSessions.Where(r => Equals(r.Agent, expert)).Select(r => r.SessionID).ToList();
            }

            Log.Warn($"No aliases available for expert {expert.Uri} for session {sessionId}");
            return null;
        }

        private MicrosoftAppCredentials GetBotCredentials(KeyValuePair<SipUri, QueueLoginCredentials> alias)
        {
            // Other aliases build credentials from their stored Uri, used as the app id, and the
            // clear password.
            if (alias.Key == Listener.BotId)
            {
                //This is the bot's own creds
                return Listener.GetBotCredentials(null);
            }

            var creds = alias.Value;
            return new MicrosoftAppCredentials(creds.Uri, creds.ClearPassword);
        }

        /// <summary>
        /// Removes records only when bot, agent and session all match. The log level depends on how
        /// many were removed: none gives a warning, one gives a debug line, and more than one gives
        /// a warning.
        /// </summary>
        public void ReleaseAlias(SipUri uri, IExpert expert, int sessionId)
        {
            lock (_botAgentSessionsLock)
            {
                var recs = this._activeBotAgentSessions.RemoveAll(r => r.BotUri == uri && Equals(expert, r.Agent) && sessionId == r.SessionID);
                if (recs == 0)
                {
                    Log.Warn($"No alias found for for alias {uri} for expert {expert.Uri} in session {sessionId}");
                }
                else if (recs == 1)
                {
                    Log.Debug($"Releasing alias {uri} for expert {expert.Uri} in session {sessionId}");
                }
                else
                {
                    Log.Warn($"Releasing {recs} aliases for expert {expert.Uri} in session {sessionId}");
                }
            }
        }

        /// <summary>
        /// Releases every record for the session, whatever the agent or bot. Records are copied
        /// first, because ReleaseAlias takes the lock again for each one.
        /// </summary>
        public void RemoveSession(int sessionId)
        {
            List<BotAgentSessionTrackRecord> sessions;
            lock (_botAgentSessionsLock)
            {
                sessions = _activeBotAgentSessions.Where(r => r.SessionID == sessionId).ToList();
            }

            //Do this outside the lock to avoid deadlock
            foreach (var session in sessions)
            {
                ReleaseAlias(session.BotUri, session.Agent, session.SessionID);
            }
        }

        public void PrintAllConnections()
        {
            lock (_botAgentSessionsLock)
            {
                // The table is built under the lock, so it shows a single consistent snapshot of
                // the records.
                var consoleTable = new ConsoleTable("Session ID", "Agent Username", "Bot Uri");
                foreach (var record in _activeBotAgentSessions)
                {
                    consoleTable.AddRow(record.SessionID, record.Agent.LoginName, record.BotUri);
                }
                Log.Info("Dumping contents of TeamsAliasManager\r\n" + consoleTable.ToMinimalString());
            }
        }

        /// <summary>
        /// Matches the agent by ID rather than by object equality. ReleaseAlias then removes using
        /// Equals on the stored agent object.
        /// </summary>
        public void ReleaseAlias(int sessionID, int agentID)
        {
            List<BotAgentSessionTrackRecord> sessions;
            lock (_botAgentSessionsLock)
            {
                sessions = _activeBotAgentSessions.Where(r => r.SessionID == sessionID && r.Agent.ID == agentID).ToList();
            }

            //Do this outside the lock to avoid deadlock
            foreach (var session in sessions)
            {
                ReleaseAlias(session.BotUri, session.Agent, session.SessionID);
            }
        }

        /// <summary>
        /// Selects the same records as RemoveSession and releases them the same way.
        /// </summary>
        public void ClearAliases(int sessionID)
        {
            List<BotAgentSessionTrackRecord> sessions;
            lock (_botAgentSessionsLock)
            {
                sessions = _activeBotAgentSessions.Where(r => r.SessionID == sessionID).ToList();
            }

            //Do this outside the lock to avoid deadlock
            foreach (var session in sessions)
            {
                ReleaseAlias(session.BotUri, session.Agent, session.SessionID);
            }
        }
    }
}
