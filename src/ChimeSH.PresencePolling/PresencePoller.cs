/*
 * Polls Microsoft Graph on a timer for the presence of every agent in the expert pool, and turns
 * detected changes into agent updates, IPC commands and hub notifications. Two nested pollers do
 * the same work: one calls Graph with application permissions, the other with a token from
 * PresenceTokenCache. The public members of PresencePoller pick between them on each call by
 * reading UseApplicationPresencePolling. A timer tick runs PollPresence, then DoPresencePoll, then
 * GetPresenceForAgents, which resolves Graph IDs, fetches presences, rejects suspicious
 * all-offline answers and diffs the rest against each agent's current state. Each poller keeps its
 * own PresencePollState across ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Chime.DirectoryServices.GraphApi;
using Chime.Enums;
using Chime.IPC;
using Chime.IPC.Commands;
using Chime.Settings;
using Chime.Utils.ConsoleTables;
using ChimeSH.Hubs;
using log4net;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Nancy;
using Nancy.Security;
using QueueBot.Core;
using QueueBot.Interfaces;

namespace ChimeSH.PresencePolling
{
    /// <summary>
    /// Each public member here reads UseApplicationPresencePolling at the moment it is called.
    /// Getters such as Running or LastError therefore report only the currently selected poller. If
    /// the setting flips while one poller runs, StopPolling targets the other one, and only
    /// RestartPresencePolling stops both.
    /// </summary>
    public static class PresencePoller
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Polls with application-level permissions, so there is no signed-in user. GetPresences is
        /// called without a token, and CachedUsername is a fixed label.
        /// </summary>
        private static class ApplicationGraphPresencePoller
        {
            /// <summary>
            /// Serializes InitializePresencePoller so that two concurrent callers can't both create
            /// and start a timer.
            /// </summary>
            private static readonly object InitLock = new object();
            private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

            /// <summary>
            /// Created by InitializePresencePoller; StopPolling unsubscribes it, disposes it and
            /// sets it back to null.
            /// </summary>
            private static Timer _presencePoller;
            /// <summary>
            /// Carries the poll counter, last result, timestamp, bad-poll flag and last error from
            /// tick to tick; the outer PresencePoller properties read it from here.
            /// </summary>
            public static PresencePollState State { get; } = new PresencePollState();
            /// <summary>
            /// Set to true only after the timer has started without throwing; it is checked both
            /// before and inside InitLock to skip a second initialization.
            /// </summary>
            public static bool Running { get; private set; }

            public static string CachedUsername
            {
                get
                {
                    return "Application Permissions";
                }
            }

            /// <summary>
            /// Returns commands only for agents whose reported presence differs from their current
            /// PresenceState. An empty list means no changes, a response rejected as questionable,
            /// or a suspicious mass change. Besides building the list, it updates each changed
            /// agent and pushes a PresenceHub update itself; the returned list is what remains to
            /// send over IPC.
            /// </summary>
            public static async Task<List<AgentPresenceCommand>> GetPresenceForAgents(List<IExpert> experts)
            {
                var sb = new StringBuilder($"Poll {State.PresencePollCount}: Polling for agent presence with Application-level permissions\r\n");

                // Missing Graph IDs are written onto the experts themselves, so later polls skip
                // those lookups.
                var graphIds = await GetGraphUserIds(experts);
                // The result is keyed by Graph ID, not by login name.
                var presences = await ADHelperGraph.GetPresences(graphIds);

                // Debug switch. With the setting at 10, polls 10, 20, 30 and so on get every
                // presence forced to Offline, which exercises the suspicious-response checks
                // below. A value of 0 or 1 turns it off.
                if (ChimeSettings.Debug.FlakyPresenceQueryEveryXPolls > 1 && State.PresencePollCount % ChimeSettings.Debug.FlakyPresenceQueryEveryXPolls == 0)
                {
                    Log.Warn($"Simulating flaky presence poll result poll {State.PresencePollCount}");
                    foreach (var agent in presences.Keys.ToList())
                    {
                        presences[agent] = PresenceAvailability.Offline;
                    }
                }

                // Re-keys the response by login name for IsQuestionableApiResponse. Graph IDs with
                // no matching expert are dropped, and two experts sharing a login name would
                // collapse into one entry.
                var agentPresence = new Dictionary<string, PresenceAvailability>();
                foreach (var presence in presences)
                {
                    var agent = experts.FirstOrDefault(a => a.GraphId == presence.Key);
                    if (agent != null)
                    {
                        agentPresence[agent.LoginName] = presence.Value;
                    }
                }

                // A rejected poll leaves LastPollResult and LastPollTimestamp untouched and
                // changes no agent.
                var questionableResponse = IsQuestionableApiResponse(agentPresence, State, ChimeSettings.Engine.PresencePollIntervalSeconds);
                if (questionableResponse)
                {
                    State.LastPollWasBad = true;
                    return new List<AgentPresenceCommand>();
                }

                State.LastPollWasBad = false;
                // The reset runs before GetPresenceChanges, so every expert starts at Unknown and
                // only those present in the response get a real value. It also stamps
                // LastPollTimestamp, which lets IsQuestionableApiResponse judge the next poll.
                State.ResetLastPollResult(experts);
                var changes = GetPresenceChanges(experts, presences, State.LastPollResult);

                var changesList = new List<AgentPresenceCommand>();
                if (changes.Count > 0)
                {
                    sb.AppendLine($"{changes.Count} presence changes");
                    // The table is sorted only for the log; the changes are applied below in
                    // response order.
                    var table = new ConsoleTable("Agent", "Old Presence", "New Presence");
                    foreach (var presenceChange in changes.OrderBy(c => c.NewPresence).ThenBy(c => c.Username))
                    {
                        table.AddRow(presenceChange.Username, presenceChange.OldPresence, presenceChange.NewPresence);
                    }
                    sb.AppendLine(table.ToMinimalString());

                    // look for massive presence change count (over 5) with *every* value being Offline
                    // (or Unknown), suggesting either a Graph API problem or an external attack
                    if (changes.Count > 5)
                    {
                        // Example: 6 changes all going to Offline or Unknown are dropped together,
                        // while 5 such changes, or 6 where one goes to any other value, are
                        // applied. LastPollResult has already been rewritten and LastPollWasBad
                        // stays false in this case.
                        if (changes.All(c => c.NewPresence == PresenceAvailability.Offline || c.NewPresence == PresenceAvailability.Unknown))
                        {
                            sb.AppendLine($"Ignoring suspicious presence response: {changes.Count} presence changes, \r\n" +
                                          $"\t{PresenceAvailability.Offline} = {changes.Count(c => c.NewPresence == PresenceAvailability.Offline)}\r\n" +
                                          $"\t{PresenceAvailability.Unknown} = {changes.Count(c => c.NewPresence == PresenceAvailability.Unknown)}");
                            Log.Warn(sb.ToString());
                            // Returns the empty list, so no agent, IPC command or hub update
                            // reflects this poll.
                            return changesList;
                        }
                    }
                    
                    foreach (var change in changes)
                    {
                        // The agent's own state changes here, before DoPresencePoll sends the
                        // command batch, so the next poll compares against the new value even if
                        // the IPC send fails.
                        change.Agent.SetPresenceForAgent(change.NewPresence);

                        changesList.Add(new AgentPresenceCommand
                        {
                            AgentUri = (SipUri)change.Agent.Uri,
                            Presence = change.NewPresence
                        });

                        // The hub is notified once per change, separately from the IPC batch that
                        // DoPresencePoll sends afterwards.
                        PresenceHub.AgentPresenceUpdate(change.Agent.Uri, change.NewPresence);
                    }
                }
                else
                {
                    sb.AppendLine("No presence changes");
                }

                Log.Info(sb.ToString());
                return changesList;
            }

            /// <summary>
            /// Timer Elapsed handler. It is async void, so its exceptions can't reach any caller
            /// and are caught and stored here instead. LastError is cleared only after a poll
            /// completes without throwing.
            /// </summary>
            private static async void PollPresence(Object sender, ElapsedEventArgs elapsedEventArgs)
            {
                try
                {
                    // The setting is read on every tick, so polling can be paused and resumed
                    // without touching the timer.
                    if (ChimeSettings.Engine.DisablePresencePoll)
                    {
                        return;
                    }

                    await DoPresencePoll();
                    State.LastError = null;
                }
                catch (Exception exception)
                {
                    Log.Error("Exception in " + exception.TargetSite.Name, exception);
                    State.LastError = exception;
                }
            }

            private static async Task DoPresencePoll()
            {
                // ToList takes a snapshot of the pool, so agents added or removed during the
                // awaits below don't affect this poll.
                var experts = ExpertPool.Instance.ToList();

                // The counter is bumped before querying, so the first poll is number 1, and the
                // flaky-poll check sees the current count.
                State.PresencePollCount++;
                var presenceCommands = await GetPresenceForAgents(experts);
                // Nothing is sent when there were no changes, or when the poll or its changes were
                // rejected.
                if (presenceCommands.Any())
                {
                    IpcPipes.Instance.SetPresenceForAgents(presenceCommands);
                }
            }

            /// <summary>
            /// Running is cleared even when no timer exists. Unsubscribing and disposing don't
            /// interrupt a tick already in progress, which may still finish and update agents.
            /// </summary>
            public static void StopPolling()
            {
                Log.Info("Stopping presence polling");
                Running = false;

                if (_presencePoller != null)
                {
                    _presencePoller.Elapsed -= PollPresence;
                    _presencePoller.Dispose();
                    _presencePoller = null;
                }
            }

            /// <summary>
            /// With no signed-in user involved, any caller is accepted for a restart.
            /// </summary>
            public static bool CheckRestartUser(ClaimsPrincipal user)
            {
                return true;
            }

            /// <summary>
            /// Checks Running before and after taking InitLock. The common already-running case
            /// skips the lock, and two racing callers still create only one timer.
            /// </summary>
            public static void InitializePresencePoller(NancyContext context)
            {
                if (Running)
                {
                    return;
                }

                lock (InitLock)
                {
                    if (Running)
                    {
                        return;
                    }

                    State.LastError = null;

                    // System.Timers.Timer repeats by default, so Elapsed fires every interval
                    // until the timer is disposed.
                    _presencePoller = new Timer
                    {
                        Interval = ChimeSettings.Engine.PresencePollInterval
                    };
                    _presencePoller.Elapsed += PollPresence;
                    Log.Info("Starting presence poller");

                    try
                    {
                        _presencePoller.Start();
                        // Runs one poll right away on the thread pool instead of waiting a full
                        // interval for the first tick. PollPresence never reads the sender or
                        // event args passed here.
                        System.Threading.ThreadPool.QueueUserWorkItem(state => { PollPresence(null, null); });
                        // Keeps the running timer's interval in step with the settings. The
                        // tolerance comparison avoids reassigning Interval when the value hasn't
                        // changed, because reassigning it on a running timer restarts its
                        // countdown.
                        ChimeSettings.SettingsChanged += (sender, args) =>
                        {
                            if (_presencePoller != null && Math.Abs(_presencePoller.Interval - ChimeSettings.Engine.PresencePollInterval) > 0.0001)
                            {
                                Log.Info($"Presence polling interval changed from {_presencePoller.Interval} to {ChimeSettings.Engine.PresencePollInterval}");
                                _presencePoller.Interval = ChimeSettings.Engine.PresencePollInterval;
                            }
                        };
                        // Set last, so Running stays false if Start or the handler setup throws.
                        Running = true;
                    }
                    catch (Exception exception)
                    {
                        Log.Error($"Exception in {exception.TargetSite.Name}: {exception.Message}", exception);
                        Running = false;
                    }
                }
            }

            /// <summary>
            /// Recreates the timer and triggers an immediate poll. State, including the poll
            /// counter, LastPollResult and LastPollWasBad, carries over from before the restart.
            /// </summary>
            public static void RestartPresencePolling(NancyContext context)
            {
                Log.Info("Restarting presence polling using application permissions");
                StopPolling();
                InitializePresencePoller(context);
            }
        }

        /// <summary>
        /// Polls with an access token held by PresenceTokenCache, which is initialized from a Nancy
        /// request context. Starting this poller therefore needs a context, and every poll needs a
        /// token the cache can still supply.
        /// </summary>
        private static class BetaGraphPresencePoller
        {
            private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            private static readonly object InitLock = new object();

            private static Timer _presencePoller;
            /// <summary>
            /// Kept apart from the application poller's state, so each poller has its own counter,
            /// timestamp and bad-poll flag.
            /// </summary>
            public static PresencePollState State { get; private set; } = new PresencePollState();
            public static bool Running { get; private set; }

            public static string CachedUsername
            {
                get
                {
                    // Null when the token cache has no user or no identity.
                    return PresenceTokenCache.User?.Identity?.Name;
                }
            }

            /// <summary>
            /// Non-null only while RestartPresencePolling is running; CheckRestartUser compares
            /// against it.
            /// </summary>
            private static ClaimsPrincipal RestartUser { get; set; }

            /// <summary>
            /// Returns true when no restart is in progress. During a restart, only a user whose
            /// identity name equals the restarting user's matches, and two null names also count as
            /// equal.
            /// </summary>
            public static bool CheckRestartUser(ClaimsPrincipal user)
            {
                if (RestartUser == null)
                {
                    return true;
                }

                return RestartUser.Identity?.Name == user.Identity?.Name;
            }

            /// <summary>
            /// The old timer is stopped before the token cache is cleared, so no new tick runs
            /// against an empty cache. InitializePresencePoller then rebuilds the cache from this
            /// request's context. RestartUser is set for the whole sequence and cleared at the end.
            /// </summary>
            public static void RestartPresencePolling(NancyContext context)
            {
                var user = context.GetMSOwinUser();
                RestartUser = user;
                Log.Info("Restarting presence polling using user " + user.Identity?.Name);
                StopPolling();
                PresenceTokenCache.Clear();
                InitializePresencePoller(context);
                RestartUser = null;
            }

            /// <summary>
            /// Without a request context the token cache can't be initialized, so nothing starts
            /// and Running stays false.
            /// </summary>
            public static void InitializePresencePoller(NancyContext context)
            {
                if (context == null)
                {
                    return;
                }

                if (Running)
                {
                    return;
                }

                lock (InitLock)
                {
                    if (Running)
                    {
                        return;
                    }

                    State.LastError = null;

                    try
                    {
                        // If the cache can't be initialized, the error is kept in State.LastError
                        // and no timer is created. Polling stays stopped until a later call
                        // succeeds.
                        PresenceTokenCache.Initialize(context);
                    }
                    catch (Exception exception)
                    {
                        Log.Error("Exception in PresenceTokenCache.Initialize: " + exception.Message, exception);
                        State.LastError = exception;
                        return;
                    }

                    _presencePoller = new Timer
                    {
                        Interval = ChimeSettings.Engine.PresencePollInterval
                    };
                    _presencePoller.Elapsed += PollPresence;
                    Log.Info("Starting presence poller");

                    try
                    {
                        _presencePoller.Start();
                        // The immediate first poll needs the token cache, which was initialized
                        // just above.
                        System.Threading.ThreadPool.QueueUserWorkItem(state => { PollPresence(null, null); });
                        ChimeSettings.SettingsChanged += (sender, args) =>
                        {
                            if (_presencePoller != null && Math.Abs(_presencePoller.Interval - ChimeSettings.Engine.PresencePollInterval) > 0.0001)
                            {
                                Log.Info($"Presence polling interval changed from {_presencePoller.Interval} to {ChimeSettings.Engine.PresencePollInterval}");
                                _presencePoller.Interval = ChimeSettings.Engine.PresencePollInterval;
                            }
                        };
                        Running = true;
                    }
                    catch (Exception exception)
                    {
                        Log.Error($"Exception in {exception.TargetSite.Name}: {exception.Message}", exception);
                        Running = false;
                    }
                }
            }

            public static void StopPolling()
            {
                Log.Info("Stopping presence polling");
                Running = false;

                if (_presencePoller != null)
                {
                    _presencePoller.Elapsed -= PollPresence;
                    _presencePoller.Dispose();
                    _presencePoller = null;
                }
            }

            /// <summary>
            /// Same handler shape as the application poller: async void, so all exceptions are
            /// caught and stored here.
            /// </summary>
            private static async void PollPresence(Object sender, ElapsedEventArgs elapsedEventArgs)
            {
                try
                {
                    if (ChimeSettings.Engine.DisablePresencePoll)
                    {
                        return;
                    }

                    State.LastError = null; // cleared first: a poll that can't get its token records the error and returns no presences
                    await DoPresencePoll();
                }
                catch (Exception exception)
                {
                    Log.Error("Exception in " + exception.TargetSite.Name, exception);
                    State.LastError = exception;
                }
            }

            private static async Task DoPresencePoll()
            {
                // Same steps as the application poller: snapshot the pool, bump the counter, and
                // send commands only when there are any.
                var experts = ExpertPool.Instance.ToList();

                State.PresencePollCount++;
                var presenceCommands = await GetPresenceForAgents(experts);
                if (presenceCommands.Any())
                {
                    IpcPipes.Instance.SetPresenceForAgents(presenceCommands);
                }
            }

            /// <summary>
            /// Gets a token first. If that fails, it records LastError and returns no commands, so
            /// the tick still counts as a poll but changes nothing. Because the exception is caught
            /// here, PollPresence doesn't overwrite that error.
            /// </summary>
            public static async Task<List<AgentPresenceCommand>> GetPresenceForAgents(List<IExpert> experts)
            {
                string accessToken;
                try
                {
                    accessToken = PresenceTokenCache.GetToken();
                }
                catch (Exception exception)
                {
                    Log.Error("Exception in " + exception.TargetSite.Name + ": " + exception.Message, exception);
                    State.LastError = exception;
                    return new List<AgentPresenceCommand>();
                }

                var sb = new StringBuilder($"Poll {State.PresencePollCount}: Polling for agent presence as {CachedUsername}\r\n");

                var graphIds = await GetGraphUserIds(experts);
                // Passes the cached token; from here on, the method mirrors the application poller
                // step for step.
                var presences = await ADHelperGraph.GetPresences(graphIds, accessToken);

                if (ChimeSettings.Debug.FlakyPresenceQueryEveryXPolls > 1 && State.PresencePollCount % ChimeSettings.Debug.FlakyPresenceQueryEveryXPolls == 0)
                {
                    Log.Warn($"Simulating flaky presence poll result poll {State.PresencePollCount}");
                    foreach (var agent in presences.Keys.ToList())
                    {
                        presences[agent] = PresenceAvailability.Offline;
                    }
                }

                var agentPresence = new Dictionary<string, PresenceAvailability>();
                foreach (var presence in presences)
                {
                    var agent = experts.FirstOrDefault(a => a.GraphId == presence.Key);
                    if (agent != null)
                    {
                        agentPresence[agent.LoginName] = presence.Value;
                    }
                }

                var questionableResponse = IsQuestionableApiResponse(agentPresence, State, ChimeSettings.Engine.PresencePollIntervalSeconds);
                if (questionableResponse)
                {
                    State.LastPollWasBad = true;
                    return new List<AgentPresenceCommand>();
                }

                State.LastPollWasBad = false;
                State.ResetLastPollResult(experts);
                // Same reset-then-diff order as the application poller: every expert starts at
                // Unknown, and the timestamp is stamped for the next questionable-response check.
                var changes = GetPresenceChanges(experts, presences, State.LastPollResult);

                var changesList = new List<AgentPresenceCommand>();
                if (changes.Count > 0)
                {
                    sb.AppendLine($"{changes.Count} presence changes");
                    var table = new ConsoleTable("Agent", "Old Presence", "New Presence");
                    foreach (var presenceChange in changes.OrderBy(c => c.NewPresence).ThenBy(c => c.Username))
                    {
                        table.AddRow(presenceChange.Username, presenceChange.OldPresence, presenceChange.NewPresence);
                    }
                    sb.AppendLine(table.ToMinimalString());

                    // look for massive presence change count (over 5) with *every* value being Offline
                    // (or Unknown), suggesting either a Graph API problem or an external attack
                    if (changes.Count > 5)
                    {
                        // Same guard: more than 5 changes, all to Offline or Unknown, drops the
                        // whole batch without touching agents.
                        if (changes.All(c => c.NewPresence == PresenceAvailability.Offline || c.NewPresence == PresenceAvailability.Unknown))
                        {
                            sb.AppendLine($"Ignoring suspicious presence response: {changes.Count} presence changes, \r\n" +
                                          $"\t{PresenceAvailability.Offline} = {changes.Count(c => c.NewPresence == PresenceAvailability.Offline)}\r\n" +
                                          $"\t{PresenceAvailability.Unknown} = {changes.Count(c => c.NewPresence == PresenceAvailability.Unknown)}");
                            Log.Warn(sb.ToString());
                            return changesList;
                        }
                    }

                    foreach (var change in changes)
                    {
                        change.Agent.SetPresenceForAgent(change.NewPresence);

                        changesList.Add(new AgentPresenceCommand
                        {
                            AgentUri = (SipUri)change.Agent.Uri,
                            Presence = change.NewPresence
                        });

                        PresenceHub.AgentPresenceUpdate(change.Agent.Uri, change.NewPresence);
                    }
                }
                else
                {
                    sb.AppendLine("No presence changes");
                }

                Log.Info(sb.ToString());
                return changesList;
            }
        }

        /// <summary>
        /// For callers outside the timers. Each nested poller's ticks call that poller's own
        /// GetPresenceForAgents, so this dispatch doesn't redirect a running timer.
        /// </summary>
        public static async Task<List<AgentPresenceCommand>> GetPresenceForAgents(List<IExpert> experts)
        {
            if (ChimeSettings.Engine.UseApplicationPresencePolling)
            {
                return await ApplicationGraphPresencePoller.GetPresenceForAgents(experts);
            }
            else
            {
                return await BetaGraphPresencePoller.GetPresenceForAgents(experts);
            }
        }

        /// <summary>
        /// Stops only the poller selected now. If the setting flipped after starting, the running
        /// poller is left untouched.
        /// </summary>
        public static void StopPolling()
        {
            if (ChimeSettings.Engine.UseApplicationPresencePolling)
            {
                ApplicationGraphPresencePoller.StopPolling();
            }
            else
            {
                BetaGraphPresencePoller.StopPolling();
            }
        }

        /// <summary>
        /// Reports the selected poller only, so it can read false while the other poller's timer is
        /// still running.
        /// </summary>
        public static bool Running
        {
            get
            {
                if (ChimeSettings.Engine.UseApplicationPresencePolling)
                {
                    return ApplicationGraphPresencePoller.Running;
                }
                else
                {
                    return BetaGraphPresencePoller.Running;
                }
            }
        }

        /// <summary>
        /// For the application poller this is a fixed label; for the other poller it is the token
        /// cache user's name, or null.
        /// </summary>
        public static string CachedUsername
        {
            get
            {
                if (ChimeSettings.Engine.UseApplicationPresencePolling)
                {
                    return ApplicationGraphPresencePoller.CachedUsername;
                }
                else
                {
                    return BetaGraphPresencePoller.CachedUsername;
                }
            }
        }

        /// <summary>
        /// UTC time of the last accepted poll; rejected polls leave it unchanged.
        /// </summary>
        public static DateTime? LastPollTimestamp
        {
            get
            {
                if (ChimeSettings.Engine.UseApplicationPresencePolling)
                {
                    return ApplicationGraphPresencePoller.State.LastPollTimestamp;
                }
                else
                {
                    return BetaGraphPresencePoller.State.LastPollTimestamp;
                }
            }
        }

        /// <summary>
        /// Maps login name to presence from the last accepted poll, with experts missing from the
        /// response shown as Unknown. The dictionary is replaced on each accepted poll, so a
        /// reference held by a caller goes stale rather than updating.
        /// </summary>
        public static Dictionary<string, PresenceAvailability> LastPollResult
        {
            get
            {
                if (ChimeSettings.Engine.UseApplicationPresencePolling)
                {
                    return ApplicationGraphPresencePoller.State.LastPollResult;
                }
                else
                {
                    return BetaGraphPresencePoller.State.LastPollResult;
                }
            }
        }

        /// <summary>
        /// Holds the last exception from setup, token retrieval or a tick. It is cleared when a
        /// poller is initialized and when a poll completes.
        /// </summary>
        public static Exception LastError
        {
            get
            {
                if (ChimeSettings.Engine.UseApplicationPresencePolling)
                {
                    return ApplicationGraphPresencePoller.State.LastError;
                }
                else
                {
                    return BetaGraphPresencePoller.State.LastError;
                }
            }
        }

        /// <summary>
        /// The application poller accepts any user; the other poller restricts matches only while
        /// one of its restarts is in progress.
        /// </summary>
        public static bool CheckRestartUser(ClaimsPrincipal user)
        {
            if (ChimeSettings.Engine.UseApplicationPresencePolling)
            {
                return ApplicationGraphPresencePoller.CheckRestartUser(user);
            }
            else
            {
                return BetaGraphPresencePoller.CheckRestartUser(user);
            }
        }

        /// <summary>
        /// Starts only the selected poller; the other one is neither started nor stopped here.
        /// </summary>
        public static void InitializePresencePoller(NancyContext context)
        {
            if (ChimeSettings.Engine.UseApplicationPresencePolling)
            {
                ApplicationGraphPresencePoller.InitializePresencePoller(context);
            }
            else
            {
                BetaGraphPresencePoller.InitializePresencePoller(context);
            }
        }

        public static void RestartPresencePolling(NancyContext context)
        {
            // stop both to make sure we're not doing both polling methods at once if the setting changed 
            if (BetaGraphPresencePoller.Running)
            {
                // StopPolling on a nested poller acts on that poller regardless of the setting, so
                // whichever timer is live gets disposed.
                BetaGraphPresencePoller.StopPolling();
            }
            if (ApplicationGraphPresencePoller.Running)
            {
                ApplicationGraphPresencePoller.StopPolling();
            }

            // After both are stopped, only the poller chosen by the current setting is restarted.
            if (ChimeSettings.Engine.UseApplicationPresencePolling)
            {
                ApplicationGraphPresencePoller.RestartPresencePolling(context);
            }
            else
            {
                BetaGraphPresencePoller.RestartPresencePolling(context);
            }
        }

        /// <summary>
        /// Gets the list of Graph IDs for the agents, bypassing Active Directory as necessary
        /// </summary>
        /// <param name="experts"></param>
        /// <returns></returns>
        public static async Task<List<string>> GetGraphUserIds(List<IExpert> experts)
        {
            // For agents with cached object IDs, add them to the graph query immediately
            // For agents needing AD data, wait for all the async calls to wrap up, then  collect Object IDs

            await Task.WhenAll(
                // all agents sans ObjectId
                experts.Where(agent => agent.GraphId == null)
                    // query AD for ObjectId
                    .Select<IExpert, Task>(
                        async agent =>
                        {
                            try
                            {
                                // The lookups for all experts without an ID run concurrently. The
                                // result is written onto the expert, so once a lookup returns an
                                // ID it is never repeated; a null result leaves the expert to be
                                // tried again next poll.
                                agent.GraphId = await ADHelperGraph.GetUserId(agent.LoginName);
                            }
                            catch (Exception e)
                            {
                                // A failure for one agent is logged and leaves its GraphId null.
                                // That agent is retried on the next poll and left out of this one,
                                // without failing the others.
                                Log.Warn($"GetGraphUserIds Error getting Graph ID for {agent.LoginName}: {e.Message}", e);
                            }
                        }
                    ));
            // IDs come back in expert order. Null and empty IDs are dropped, so an expert without
            // an ID simply gets no presence this poll.
            return experts.Select(e => e.GraphId).Where(id => !string.IsNullOrEmpty(id)).ToList();
        }

        /// <summary>
        /// The Graph presence endpoints have been seen to return bogus responses,
        /// e.g. reporting that everyone was offline while many agents were signed in.
        /// 
        /// This tries to detect that situation so that such a poll can be ignored.
        /// </summary>
        /// <param name="agentPresence"></param>
        /// <param name="state"></param>
        /// <param name="presencePollIntervalSeconds"></param>
        /// <returns></returns>
        public static bool IsQuestionableApiResponse(Dictionary<string, PresenceAvailability> agentPresence, PresencePollState state, double presencePollIntervalSeconds)
        {
            // The timestamp is set only by ResetLastPollResult on an accepted poll, so the first
            // poll after startup is never judged questionable.
            if (state.LastPollTimestamp == null)
            {
                // not enough data to compare, so it's probably fine
                return false;
            }

            if (agentPresence.Count == 1)
            {
                // with just one data point, this would happen far too much, so don't even try
                return false;
            }

            // AllOffline is false for an empty dictionary, so an empty response is never
            // questionable here.
            if (!AllOffline(agentPresence))
            {
                // if somebody's online, it's fine
                return false;
            }

            // Trace: an all-offline answer after a good poll is rejected and sets LastPollWasBad.
            // If the next answer is also all offline, this check accepts it, so a real mass
            // sign-out still shows up, one poll late.
            if (state.LastPollWasBad)
            {
                // allow two successive bad polls, to try and handle presence changes
                return false;
            }

            // everyone is offline, the LastPollResult is full (so not the first poll after startup),
            // and last time was fine.
            // This is most likely bad data, so generate a warning and prepare to ignore this poll.
            var table = new ConsoleTable("Agent", "Old Presence", "New Presence");
            foreach (var presence in agentPresence)
            {
                // Agents absent from the last result show as Unknown in the warning table.
                var oldPresence = PresenceAvailability.Unknown;
                if (state.LastPollResult.TryGetValue(presence.Key, out var oldPresenceFromPoll))
                {
                    oldPresence = oldPresenceFromPoll;
                }
                
                table.AddRow(presence.Key, oldPresence, presence.Value);
            }
            Log.Warn($"Suspicious response from MS Graph Presence API\r\n" +
                     $"Last Poll Result: {state.LastPollTimestamp?.ToString("R")}\r\n{table.ToMinimalString()}");
            return true;
        }

        /// <summary>
        /// Diffs each reported value against the agent's current PresenceState, not against
        /// lastPollResult. lastPollResult is only written to, recording every matched response
        /// value. Entries whose Graph ID matches no expert are skipped; for duplicate Graph IDs,
        /// the first expert wins.
        /// </summary>
        public static List<PresenceChange> GetPresenceChanges(List<IExpert> experts, Dictionary<string, PresenceAvailability> presences, Dictionary<string, PresenceAvailability> lastPollResult)
        {
            var changes = new List<PresenceChange>();
            foreach (var presence in presences)
            {
                try
                {
                    // presences dictionary maps Graph ID to Presence, so find the agent for that Graph ID
                    var agent = experts.FirstOrDefault(a => a.GraphId == presence.Key);
                    if (agent == null)
                    {
                        continue;
                    }

                    // Written before the filters below, so None and unchanged values still appear
                    // in the last result.
                    lastPollResult[agent.LoginName] = presence.Value;

                    // ignore polls that return nothing - we'll get presences the next time they become Online or Busy
                    if (presence.Value == PresenceAvailability.None)
                    {
                        continue;
                    }

                    // ignore presence changes if the observed presence state matches the presences that is
                    // being returned; these are cases where they reset their timer without changing state,
                    // e.g. by clearing an "I'm away" flag or changing their "Active" state
                    if (agent.PresenceState == presence.Value)
                    {
                        continue;
                    }

                    // OldPresence is captured before the caller applies the new value to the
                    // agent.
                    changes.Add(new PresenceChange(agent, agent.PresenceState, presence.Value));
                }
                catch (Exception exception)
                {
                    // An exception for one entry is logged and skips only that entry; the other
                    // entries are still diffed.
                    Log.Error("Exception in " + exception.TargetSite.Name, exception);
                }
            }

            return changes;
        }

        /// <summary>
        /// Example: {a: Offline, b: Offline} gives true, {a: Offline, b: Unknown} gives false, and
        /// an empty dictionary gives false. Unknown counts as not offline here, unlike in the
        /// mass-change guard.
        /// </summary>
        public static bool AllOffline(Dictionary<string, PresenceAvailability> agentPresence)
        {
            if (agentPresence.Count == 0)
            {
                return false;
            }
            
            return agentPresence.Values.All(p => p == PresenceAvailability.Offline);
        }

    }

    /// <summary>
    /// Immutable record of one detected change. Username reads through to the agent's LoginName
    /// each time it is accessed.
    /// </summary>
    public class PresenceChange
    {
        public PresenceChange(IExpert agent, PresenceAvailability oldPresence, PresenceAvailability newPresence)
        {
            Agent = agent;
            OldPresence = oldPresence;
            NewPresence = newPresence;
        }

        public IExpert Agent { get; }
        public string Username => Agent.LoginName;
        public PresenceAvailability OldPresence { get; }
        public PresenceAvailability NewPresence { get; }
    }

    /// <summary>
    /// Per-poller state that carries across ticks and is read through the outer PresencePoller
    /// properties.
    /// </summary>
    public class PresencePollState
    {
        /// <summary>
        /// Set when a poll is rejected as questionable; it lets the next all-offline poll through.
        /// </summary>
        public bool LastPollWasBad { get; set; }

        /// <summary>
        /// Incremented once per tick, before the query. As a uint, it wraps to 0 after its maximum
        /// in the default unchecked context.
        /// </summary>
        public uint PresencePollCount { get; set; } = 0;

        /// <summary>
        /// Maps login name to the presence last reported; it is replaced, not cleared, on each
        /// accepted poll.
        /// </summary>
        public Dictionary<string, PresenceAvailability> LastPollResult { get; set; } = new Dictionary<string, PresenceAvailability>();

        public DateTime? LastPollTimestamp { get; set; }

        public Exception LastError { get; set; }

        /// <summary>
        /// Builds a fresh dictionary with every expert at Unknown and stamps the current UTC time.
        /// Callers then overwrite the entries of agents present in the response. Two experts with
        /// the same login name share one entry.
        /// </summary>
        public void ResetLastPollResult(List<IExpert> experts)
        {
            LastPollResult = new Dictionary<string, PresenceAvailability>();
            foreach (var agent in experts)
            {
                LastPollResult[agent.LoginName] = PresenceAvailability.Unknown;
            }

            LastPollTimestamp = DateTime.UtcNow;
        }
    }
}
