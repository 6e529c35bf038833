/*
 * Runs the service side of a named-pipe link to each queue process, with one pipe per queue id.
 * Data flows both ways. A background loop per pipe reads incoming messages and dispatches them by
 * type in HandleMessage, which updates shared state such as the expert pool, session cache, hubs
 * and queue controller. Many of those messages are also relayed as commands to every other
 * connected queue. The public methods go the other way: they build commands and hand them to
 * SendCommand for one queue or for all of them. StartPipe must run for a queue before any command
 * or message can flow for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.IPC;
using Chime.IPC.Commands;
using Chime.IPC.Messages;
using Chime.Settings;
using DataLayer;
using log4net;
using Newtonsoft.Json;
using QueueBot;
using QueueBot.Base;
using QueueBot.Core;
using QueueBot.Interfaces;
using QueueBot.Teams;
using ConversationSink = QueueBot.Teams.ConversationSink;
using IExpert = QueueBot.Interfaces.IExpert;

namespace ChimeSH
{
    using ChimeSH.Hubs;
    using ChimeSH.Model.Queues;
    using ChimeSH.Modules;
    using ChimeSH.Modules.API;
    using ChimeSH.PresencePolling;

    /// <summary>
    /// Process-wide singleton whose PipeQueues map is shared by every listener loop and every
    /// caller; access goes through the concurrent dictionary rather than locks.
    /// </summary>
    public class IpcPipes
    {
        public static IpcPipes Instance => Lazy.Value;

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Lazy&lt;T&gt; builds the one instance on first access to Instance, and with the private
        /// constructor no other instance can exist.
        /// </summary>
        private static readonly Lazy<IpcPipes> Lazy = new Lazy<IpcPipes>(() => new IpcPipes());

        /// <summary>
        /// Snapshot of every registered queue id except the given one, used to relay a queue's news
        /// to its peers; for registered queues 1, 2 and 3 and queueId 2, it yields 1 and 3.
        /// </summary>
        private List<int> OtherQueues(int queueId) => PipeQueues.Keys.Except(new[] { queueId }).ToList();

        private List<int> AllQueues => PipeQueues.Keys.ToList();

        /// <summary>
        /// Registered pipes keyed by queue id; an id is present from StartPipe until StopPipe, and
        /// each listener loop exits once its id is gone.
        /// </summary>
        ConcurrentDictionary<int, ServerPipeQueue> PipeQueues { get; } = new ConcurrentDictionary<int, ServerPipeQueue>();

        /// <summary>
        /// Pairs PickSession callers with PickChatResult messages that arrive on the listener
        /// thread, matched by OperationID.
        /// </summary>
        readonly PickChatBuffer _pickChatBuffer = new PickChatBuffer();

        private IpcPipes() {}

        /// <summary>
        /// Each call builds a fresh pipe, but only the first registration for an id wins, so
        /// calling it again for a running queue does nothing further.
        /// </summary>
        public async Task StartPipe(int queueID)
        {
            var pipeName = $"Chime.Queue-{queueID}";
            var pipe = new ServerPipeQueue(pipeName, queueID);
            if (PipeQueues.TryAdd(queueID, pipe))
            {
                Log.Info($"Starting pipe {pipeName}");
                // Waiting for the queue process to connect before listening means no message is
                // read until a client is attached.
                await pipe.WaitForConnectionAsync();
                Log.Info($"Pipe {pipeName} is connected");
                ListenForMessages(queueID);
            }
        }

        /// <summary>
        /// Removing before disposing makes the listener loop see the id missing and return instead
        /// of reading from a disposed pipe.
        /// </summary>
        public void StopPipe(int queueId)
        {
            if (PipeQueues.TryRemove(queueId, out var queuePipe))
            {
                queuePipe.Dispose();
            }
        }

        /// <summary>
        /// Starts a fire-and-forget loop that is not awaited, so StartPipe returns once the
        /// connection is made.
        /// </summary>
        void ListenForMessages(int queueID)
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    // This is the loop's only exit; it is checked every pass so StopPipe ends it
                    // within about one poll interval.
                    if (!PipeQueues.TryGetValue(queueID, out var pipe)) return;
                    // A dropped connection does not end the loop; it polls every 100 ms until the
                    // pipe reports connected again or is removed.
                    if (!pipe.IsConnected)
                    {
                        await Task.Delay(100);
                        continue;
                    }

                    try
                    {
                        // A null result means no complete message was available, so the loop
                        // sleeps 100 ms instead of spinning.
                        var msg = pipe.ReadMessageFromPipe();
                        if (msg == null)
                        {
                            await Task.Delay(100);
                            continue;
                        }
                        
                        if (ChimeSettings.Logging.LogIpc)
                        {
                            Log.Debug($"Received message from queue {queueID} {msg.GetType().Name} {msg.DebugPrint()}\r\n");
                        }

                        HandleMessage(msg, queueID);
                    }
                    catch (Exception ex)
                    {
                        // Any failure in reading or handling is logged and the loop keeps going
                        // after a short pause, so one bad message does not stop the queue's
                        // listener.
                        Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                        await Task.Delay(100);
                    }
                }
            });
        }

        /// <summary>
        /// Dispatches on the runtime message type, and any type not listed is silently ignored.
        /// queueID is the sending queue, which is used to exclude it when relaying.
        /// </summary>
        void HandleMessage(IpcMessage msg, int queueID)
        {
            switch (msg)
            {
                case QueueStartMessage queueStartMessage:
                    QueueController.SignalQueueStarted(queueStartMessage.QueueId, queueStartMessage.Success, queueStartMessage.Message);
                    // A queue that has just started knows nothing of its peers, so it is sent each
                    // other queue's current online state. Each send is wrapped separately so one
                    // failure does not skip the rest.
                    foreach (var otherQueue in OtherQueues(queueID))
                    {
                        try
                        {
                            SendCommand(queueID, new QueueAvailabilityCommand {QueueId = otherQueue, IsAvailable = QueueController.IsQueueOnline(otherQueue) });
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
                        }
                    }
                    
                    break;
                case QueueShutdownMessage qsm:
                    QueueController.SignalQueueShuttingDown(qsm.QueueId, qsm.TerminatingNormally);
                    break;
                case NewContextWindowTabsMessage ncwm:
                    CustomCWETabList.SetCustomTabs(ncwm.SessionId, ncwm.CustomTabs);
                    break;
                case NewSeekerQuestionMessage nsqm:
                    SeekerDataQueue.SetNewSeekerQuestion(nsqm.SessionId, nsqm.NewQuestion);
                    break;
                case SessionStateChangedMessage sessionStateChangedMessage:
                    HandleSessionStateChange(sessionStateChangedMessage);
                    break;
                case SignalQueueAvailabilityMessage queueAvailability:
                    Log.InfoFormat("Queue {0} is now {1}", queueAvailability.QueueId, queueAvailability.Online ? "Online" : "Offline");
                    QueueController.SetQueueAvailability(queueAvailability.QueueId, queueAvailability.Online);
                    // The availability change is relayed to every peer but not echoed back to the
                    // queue that reported it.
                    foreach (var otherQueue in OtherQueues(queueID))
                    {
                        SendCommand(otherQueue, new QueueAvailabilityCommand { QueueId = queueAvailability.QueueId, IsAvailable = queueAvailability.Online });
                    }
                    break;
                case AckHeartbeatMessage ackHeartbeat:
                    HandleAckHeartbeat(ackHeartbeat);
                    break;
                case AgentChannelStartedMessage agentChannelStarted:
                    QueueConnectionMap.Instance.AddAgentConversation(agentChannelStarted);
                    break;
                case AliasStateMessage aliasState:
                    if (ChimeSettings.Logging.LogIpc)
                        Log.Debug(aliasState.Arg.ToString());
                    QueueController.UpdateAliases(aliasState.Arg);
                    break;
                case ExpertChatsTodayChangedMessage chatsTodayChanged:
                    HandleExpertChatsTodayChanged(queueID, chatsTodayChanged);
                    break;
                case ExpertConcurrentChatsChangedMessage concurrentChatsChanged:
                    HandleExpertConcurrentChatsChanged(queueID, concurrentChatsChanged);
                    break;
                case AgentLockedMessage agentLocked:
                    // Locking is decided in one queue and propagated so the other queues apply the
                    // same lock.
                    foreach (var otherQueue in OtherQueues(queueID))
                    {
                        SendCommand(otherQueue, new LockAgentCommand { Arg = agentLocked.Arg });
                    }
                    break;
                case EnqueueActivityMessage enqueueActivity:
                    // A malformed activity payload is logged with its raw JSON and dropped instead
                    // of failing the whole dispatch.
                    try
                    {
                        ConversationSink.Instance.Enqueue(enqueueActivity.GetActivity());
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}\nError deserializing activity:\n{enqueueActivity.ActivityJson}", ex);
                    }

                    break;
                case AgentPromptedMessage agentPromptedMessage:
                    AgentPromptedHub.PromptAgent(agentPromptedMessage);
                    // Only hunt-routing prompts synthesize a session state update; other prompts
                    // just notify the hub.
                    if (agentPromptedMessage.IsHuntRouting)
                        UpdateSessionWithPromptedExpert(agentPromptedMessage);
                    break;
                case TransferChatMessage transferChat:
                    BotMessagingModule.TransferChat(transferChat);
                    break;
                // Completes the wait of whichever PickSession call registered this result's
                // operation id.
                case PickChatResult pickChatResult:
                    _pickChatBuffer.SetResult(pickChatResult);
                    break;
                case AlertSentMessage alertSentMessage:
                    AlertHub.SendAlert(alertSentMessage.Alert);
                    break;
            }
        }

        /// <summary>
        /// Builds a synthetic state change so monitors show which expert is being prompted. It
        /// feeds that change through the same HandleSessionStateChange path as real messages.
        /// </summary>
        private void UpdateSessionWithPromptedExpert(AgentPromptedMessage agentPromptedMessage)
        {
            // Only the first session in the prompt is considered, and an empty list ends the
            // method.
            var firstSession = agentPromptedMessage.Sessions.FirstOrDefault();
            if (firstSession == null) return;

            var chatState = SessionCache.Instance.GetSessionState(firstSession.QueueId, firstSession.SessionId);
            // A session that is already connected must not be overwritten by a "Prompting" label.
            if (chatState == SessionState.Connected)
            {
                Log.Debug($"{nameof(UpdateSessionWithPromptedExpert)}: Session {firstSession.SessionId} is already connected");
                return;
            }

            var expert = ExpertPool.Instance.Get(firstSession.AgentId);
            if (expert == null) return;
            var sessionStateChanged = new SessionStateChangedMessage
            {
                Args = new SessionStateChangedEventArgs
                {
                    AgentName = $"Prompting: {expert.ExpertDN}",
                    SessionGuid = firstSession.SessionGuid,
                    SessionID = firstSession.SessionId,
                    CurrentState = SessionState.Unknown,
                    TimestampUTC = DateTime.UtcNow,
                    QueueID = firstSession.QueueId
                }
            };
            // Invites are shown as Connected, while ordinary prompts keep the Unknown state set
            // above.
            if (firstSession.IsInvite)
            {
                sessionStateChanged.Args.CurrentState = SessionState.Connected;
            }
            HandleSessionStateChange(sessionStateChanged);

        }

        /// <summary>
        /// Applies the change to the local expert copy if one exists, then relays it to the other
        /// queues and pushes it to the agent monitor. The relay and monitor update happen even when
        /// the expert is not in the local pool.
        /// </summary>
        void HandleExpertConcurrentChatsChanged(int thisQueue, ExpertConcurrentChatsChangedMessage expertConcurrentChatsChangedMessage)
        {
            try
            {
                var expert = ExpertPool.Instance.Get(expertConcurrentChatsChangedMessage.Args.ExpertId);
                expert?.IncrementCurrentSeekerCount(expertConcurrentChatsChangedMessage.Args);
                foreach (var otherQueue in OtherQueues(thisQueue))
                {
                    SendCommand(otherQueue, new ExpertConcurrentChatsChangedCommand { Arg = expertConcurrentChatsChangedMessage.Args });
                }
                AgentMonitorHub.OnExpertConcurrentChatsChanged(expertConcurrentChatsChangedMessage.Args);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }


        /// <summary>
        /// Keeps a day's chat count in step across queues; unlike the concurrent-chats handler,
        /// nothing is relayed if the expert is unknown here.
        /// </summary>
        void HandleExpertChatsTodayChanged(int thisQueue, ExpertChatsTodayChangedMessage chatsTodayChanged)
        {
            try
            {
                Log.InfoFormat("Expert {0} now has {1} chats today", chatsTodayChanged.ExpertId, chatsTodayChanged.ChatsToday);
                var expert = ExpertPool.Instance.Get(chatsTodayChanged.ExpertId);
                if (expert != null)
                {
                    // The local count only ever rises. With a local 5, a message saying 3 leaves
                    // it at 5, and one saying 7 sets it to 7. The message's value is still relayed
                    // as is.
                    if (expert.ChatsToday <= chatsTodayChanged.ChatsToday)
                    {
                        expert.ChatsToday = chatsTodayChanged.ChatsToday;
                    }

                    foreach (var otherQueue in OtherQueues(thisQueue))
                    {
                        SendCommand(otherQueue, new ExpertChatsTodayCommand { ExpertId = chatsTodayChanged.ExpertId, ChatsToday = chatsTodayChanged.ChatsToday });
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Stores the heartbeat reply for the health API; HeartBeat clears the slot before each
        /// probe so a stored reply belongs to the latest round.
        /// </summary>
        static void HandleAckHeartbeat(AckHeartbeatMessage ackHeartbeat)
        {
            try
            {
                HealthAPIModule.AddQueueHealthResponse(ackHeartbeat);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {nameof(HandleAckHeartbeat)}, error handling queue heartbeat response from queue {ackHeartbeat?.QueueId}", ex);
            }
        }

        /// <summary>
        /// The session cache is updated before the hubs so listeners reading the cache see the new
        /// state. An exception stops the remaining hub notifications and is only logged.
        /// </summary>
        static void HandleSessionStateChange(SessionStateChangedMessage sessionStateChangedMessage)
        {
            try
            {
                SessionCache.Instance.Update(sessionStateChangedMessage.Args);

                AgentSessionHub.OnSessionUpdate(sessionStateChangedMessage.Args);

                QueueMonitorHub.OnSessionUpdate(sessionStateChangedMessage.Args);
                AgentMonitorHub.OnSessionUpdate(sessionStateChangedMessage.Args);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Central send path. An unknown queue id is ignored without logging, a disconnected pipe
        /// is logged and skipped, and exceptions are swallowed. Callers therefore get no signal
        /// that a command was not delivered.
        /// </summary>
        void SendCommand(int queueId, IpcCommand cmd)
        {
            try
            {
                if (PipeQueues.TryGetValue(queueId, out var pipe))
                {
                    if (!pipe.IsConnected)
                    {
                        if (ChimeSettings.Logging.LogIpc)
                        {
                            // The full command dump is logged only when IPC logging is on, and
                            // otherwise just the type name.
                            Log.Error($"Pipe is not connected, cannot send command {cmd.DebugPrint()}\r\n");
                        }
                        else
                        {
                            Log.Error($"Pipe is not connected, cannot send command {cmd.GetType().Name}");
                        }

                        return;
                    }
                    // Commands are queued on the pipe rather than written here, so a successful
                    // return means enqueued, not received.
                    pipe.EnqueueCommand(cmd);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Tells the target queue to shut down and marks it unavailable to its peers in the same
        /// call.
        /// </summary>
        public void Shutdown(int qID)
        {
            SendCommand(qID, new ShutdownQueueCommand { QueueId = qID });
            foreach (var otherQueue in OtherQueues(qID))
            {
                SendCommand(otherQueue, new QueueAvailabilityCommand { QueueId = qID, IsAvailable = false });
            }
            
        }

        /// <summary>
        /// The owning queue is not known here, so the command goes to every queue. After a fixed
        /// 5-second delay the session is logged as ended by the expert whether or not any queue
        /// acted on it.
        /// </summary>
        public void CompleteSession(string sessionGuid)
        {
            var cmd = new CompleteSessionCommand{ SessionGuid = sessionGuid };
            foreach (var queueId in AllQueues)
            {
                SendCommand(queueId, cmd);
            }

            Task.Delay(5000).ContinueWith(task =>
            {
                try
                {
                    SessionLoggingData.Instance.LogSessionState(sessionGuid, (int)SessionState.EndedByExpert);
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }
            });
        }

        /// <summary>
        /// Same broadcast and delayed logging as CompleteSession, but the final state recorded is
        /// KilledByExpert.
        /// </summary>
        public void KillSession(string sessionGuid)
        {
            var cmd = new KillSessionCommand{ SessionGuid = sessionGuid };
            foreach (var queueId in AllQueues)
            {
                SendCommand(queueId, cmd);
            }

            Task.Delay(5000).ContinueWith(task =>
            {
                try
                {
                    SessionLoggingData.Instance.LogSessionState(sessionGuid, (int)SessionState.KilledByExpert);
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }
            });
        }

        /// <summary>
        /// A decline is fire-and-forget. The token is sent only as the command's OperationID and is
        /// not registered with the pick buffer, so no result is awaited.
        /// </summary>
        public void DeclineSession(int queueId, string sessionGuid, int userId)
        {
            var token = Guid.NewGuid();
            if (!PipeQueues.TryGetValue(queueId, out _))
            {
                Log.Warn("DeclineSession - queue is not connected");
                return;
            }
            SendCommand(queueId, new PickChatCommand { SessionGuid = sessionGuid, ExpertId = userId, OperationID = token, IsDecline = true });
        }

        /// <summary>
        /// Blocks the calling thread until the queue answers or the configured timeout passes. The
        /// answer arrives through HandleMessage on the listener thread and is matched by the new
        /// token.
        /// </summary>
        public PickChatResult PickSession(int queueId, string sessionGuid, int userId, bool isWeb = true)
        {
            var token = Guid.NewGuid();
            // Only a missing registration yields NotConnected. A registered but disconnected pipe
            // gets past this check, SendCommand does not send, and the call ends by timeout.
            if (!PipeQueues.TryGetValue(queueId, out _))
            {
                Log.Warn("PickSession - queue is not connected");
                return new PickChatResult { ExpertId = userId, SessionGuid = sessionGuid, OperationID = token, Result = PickChatResultCode.NotConnected };
            }

            SendCommand(queueId, new PickChatCommand { SessionGuid = sessionGuid, ExpertId = userId, OperationID = token, IsWeb = isWeb });
            _pickChatBuffer.AddItem(token);
            // The wait uses ChimeSettings.Engine.PickChatTimeoutSeconds; for example, a setting of
            // 10 gives up after ten seconds.
            if (_pickChatBuffer.WaitForResult(token, ChimeSettings.Engine.PickChatTimeoutSeconds, out var pickChatResult))
            {
                return pickChatResult;
            }

            Log.Warn($"Timeout waiting for result picking session {sessionGuid} in queue {queueId} by user {userId} (operation={token})");
            // A timeout is reported to the caller as RuntimeException with the same ids, so it can
            // be told apart only through the log.
            return new PickChatResult { ExpertId = userId, SessionGuid = sessionGuid, OperationID = token, Result = PickChatResultCode.RuntimeException };
        }

        public void SyncActiveChatCounts(int queueId)
        {
            // Only experts with a nonzero current seeker count are sent, so the queue must treat
            // absent ids as zero.
            var agentCounts = ExpertPool.Instance.Where(e => e.CurrentSeekerCount != 0).ToDictionary(e => e.ID, e => e.CurrentSeekerCount);
            SendCommand(queueId, new SyncActiveChatCountsCommand { AgentCounts = agentCounts });
        }

        public void TurnOnVirtualAgentsForQueue()
        {
            foreach (var queueId in AllQueues)
            {
                SendCommand(queueId, new TurnOnVirtualAgentsCommand());
            }
        }

        public void UpdateVirtualAgents(int queueId)
        {
            SendCommand(queueId, new UpdateVirtualAgentsCommand());
        }

        public void UpdateExpertList(int queueId)
        {
            SendCommand(queueId, new UpdateExpertListCommand());
        }
        
        public void UpdateAllExpertList()
        {
            foreach (var queueId in AllQueues)
            {
                SendCommand(queueId, new UpdateExpertListCommand());
            }
        }

        public void UpdateExpertPools()
        {
            foreach (var queueId in AllQueues)
            {
                SendCommand(queueId, new UpdateExpertPoolCommand());
            }
        }

        public void ReloadSchedule(int queueId)
        {
            SendCommand(queueId, new ReloadScheduleCommand());
        }

        public void UpdateSmtpSettings(int queueId = -1)
        {
            var cmd = new UpdateSmtpSettingsCommand();
            // Any positive id targets one queue, while the default -1, zero or any negative value
            // broadcasts to all queues.
            if (queueId > 0)
            {
                SendCommand(queueId, cmd);
            }
            else
            {
                foreach (var qID in AllQueues)
                {
                    SendCommand(qID, cmd);
                }
            }
        }

        public void UpdateTextResources(int queueId)
        {
            SendCommand(queueId, new UpdateTextResourcesCommand());
        }

        public void UpdateQueueRouting(int queueId, QueueRoutingArgs routingArgs)
        {
            SendCommand(queueId, new UpdateQueueRoutingCommand { Args = routingArgs });
        }

        public void UpdateQueueRoutingMenu(int queueId, bool showRoutingMenuLyncClient, bool showRoutingMenuWebClient, int routingTagMenuTimeout)
        {
            SendCommand(queueId, new UpdateRoutingMenuCommand { ShowInLyncClient = showRoutingMenuLyncClient, ShowInWebClient = showRoutingMenuWebClient, RoutingTagTimeout = routingTagMenuTimeout });
        }

        public void SendStandardReply(int queueId, string sessionGuid, int standardReplyId)
        {
            SendCommand(queueId, new SendStandardReplyCommand { SessionGuid = sessionGuid, ReplyId = standardReplyId });
        }

        public void SendCustomStandardReply(int queueId, string sessionGuid, string replyText, int replyId)
        {
            SendCommand(queueId, new SendCustomStandardReplyCommand { SessionGuid = sessionGuid, ReplyId = replyId, Text = replyText });
        }

        public void SendSessionFile(int queueId, string sessionGuid, string fileName, string fileUrl)
        {
            SendCommand(queueId, new SendSessionFileCommand { SessionGuid = sessionGuid, FileName = fileName, FileUrl = fileUrl });
        }

        public void SetTranscriptRequestedForSession(int queueId, string sessionGuid, bool chatTranscriptRequested)
        {
            SendCommand(queueId, new SetTranscriptRequestedCommand { SessionGuid = sessionGuid, TranscriptRequested = chatTranscriptRequested });
        }

        public void UpdateBasicSettings(SetBasicQueueSettingsModel model)
        {
            SendCommand(model.qID, new UpdateBasicSettingsCommand { QueueName = model.qName, Description = model.description, EnableChatTranscripts = model.enableChatTranscripts, LicenseId = model.licenseID, RestartAlertManager = model.RestartAlertManager});
        }

        public void EnableAgent(int queueId, int expertId)
        {
            SendCommand(queueId, new EnableAgentCommand { ExpertId = expertId });
        }

        public void DisableAgent(int queueId, int expertId)
        {
            SendCommand(queueId, new DisableAgentCommand { ExpertId = expertId });
        }

        /// <summary>
        /// Refreshes presence for every expert in the pool, waits for it to finish, then sends the
        /// full snapshot to one queue.
        /// </summary>
        public async Task ForceQueueExpertPresenceRefresh(int queueId)
        {
            await PresencePoller.GetPresenceForAgents(ExpertPool.Instance.ToList());
            SendAgentPresenceToQueue(queueId);
        }

        /// <summary>
        /// An unknown URI gives a null agent; the null-conditional call skips applying presence,
        /// but the poller still receives the one-element list.
        /// </summary>
        public async Task ForceQueueExpertPresenceRefresh(string expertUri)
        {
            var agent = ExpertPool.Instance.Get(expertUri);
            await PresencePoller.GetPresenceForAgents(new List<IExpert> { agent });
            agent?.SetPresenceForAgent(agent.PresenceState, true);
        }

        public void SetActiveChatCount(int expertId, int newCount)
        {
            var cmd = new SetActiveChatCountCommand { ExpertId = expertId, NewCount = newCount };
            foreach (var queueId in AllQueues)
            {
                SendCommand(queueId, cmd);
            }
        }

        /// <summary>
        /// Clearing first means a health reply stored later can only come from this heartbeat
        /// round.
        /// </summary>
        public void HeartBeat(int queueId)
        {
            HealthAPIModule.ClearQueueHealthResponse(queueId);
            SendCommand(queueId, new HeartbeatCommand());
        }

        public void RestartAlias(int queueId, string uri)
        {
            SendCommand(queueId, new RestartAliasCommand { AliasUri = uri });
        }

        public void PushSeekerData(string guid, Dictionary<string, string> seekerData)
        {
            var cmd = new PushSeekerDataCommand { SeekerData = seekerData, SeekerGuid = guid };
            foreach (var queueId in AllQueues)
            {
                SendCommand(queueId, cmd);
            }
        }

        public void TurnOffVirtualAgentsForQueue()
        {
            var cmd = new TurnOffVirtualAgentsCommand();
            foreach (var queueId in AllQueues)
            {
                SendCommand(queueId, cmd);
            }
        }

        /// <summary>
        /// Activities cross the pipe as Newtonsoft JSON text, and a serialization failure is logged
        /// and nothing is sent.
        /// </summary>
        public void DispatchActivity(int queueId, Microsoft.Bot.Schema.Activity activity)
        {
            try
            {
                var activityJson = JsonConvert.SerializeObject(activity);
                SendCommand(queueId, new ActivityCommand { ActivityJson = activityJson});
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Sends one batch holding every expert's presence instead of one command per expert.
        /// </summary>
        public void SendAgentPresenceToQueue(int queueId)
        {
            var presences = ExpertPool.Instance.Select(e => new AgentPresenceCommand { AgentUri = e.Uri, Presence = e.PresenceState }).ToList();
            SendCommand(queueId, new AgentPresencesCommand { Presences = presences });
        }

        /// <summary>
        /// Wraps a single presence in the same batch command that SendAgentPresenceToQueue uses,
        /// then broadcasts it to every queue.
        /// </summary>
        public void SetPresenceForAgent(SipUri agentUri, PresenceAvailability presence)
        {
            var cmd = new AgentPresencesCommand { Presences = new List<AgentPresenceCommand> { new AgentPresenceCommand { AgentUri = agentUri, Presence = presence } } };
            foreach (var queueId in AllQueues)
            {
                SendCommand(queueId, cmd);
            }
        }

        public void SetPresenceForAgents(List<AgentPresenceCommand> presences)
        {
            var cmd = new AgentPresencesCommand { Presences = presences };
            foreach (var queueId in AllQueues)
            {
                SendCommand(queueId, cmd);
            }
        }

        public void EndSeekerChat(int queueId, ChatID chatId)
        {
            var cmd = new EndSeekerSessionCommand { ChatID = chatId };
            SendCommand(queueId, cmd);
        }

        /// <summary>
        /// Unlike Shutdown, nothing is sent to the stopped queue itself; each peer gets a
        /// ShutdownQueueCommand naming it.
        /// </summary>
        public void QueueStopped(int queueID)
        {
            foreach (var queueId in OtherQueues(queueID))
            {
                SendCommand(queueId, new ShutdownQueueCommand { QueueId = queueID });
            }
        }

        /// <summary>
        /// agent is dereferenced for its URI and id, so it must not be null.
        /// </summary>
        public void LeaveChat(int queueID, string sessionGuid, int sessionID, IExpert agent)
        {
            var cmd = new LeaveChatCommand
            {
                QueueID = queueID,
                AgentUri = agent.Uri,
                AgentID = agent.ID,
                SessionGuid = sessionGuid,
                SessionID = sessionID
            };
            SendCommand(queueID, cmd);
        }
    }
}
