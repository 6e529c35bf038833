/*
 * Connects one queue process to a named pipe whose name comes from its queue id, and carries
 * traffic both ways over that pipe. Start awaits the connection and then launches a background
 * loop. The loop reads commands, matches each one by its runtime type and raises the matching
 * base-class event. Methods going the other way wrap their arguments in message objects and pass
 * them through SendMessage to be enqueued. Errors in reading, dispatching, deserializing and
 * sending are logged and swallowed, so one bad command or message does not end the read loop.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Chime.IPC;
using Chime.IPC.Commands;
using Chime.IPC.Messages;
using Chime.Settings;
using DataLayer.DTOs.Alert;
using DataLayer.DTOs.Health;
using log4net;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;
using QueueBot.Interfaces;

namespace LyncOnlineQueue
{
    public class PipeIpcClient : IpcClientBase, IDisposable
    {
        /// <summary>
        /// Fixed at construction. It is used for the pipe name, compared against incoming shutdown
        /// commands and stamped into the queue-start message.
        /// </summary>
        private int QueueId { get; }
        private readonly ClientPipeQueue _clientPipeQueue;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public PipeIpcClient(int queueId)
        {
            QueueId = queueId;
            // For example, queue id 7 gives the pipe name "Chime.Queue-7".
            var pipeName = $"Chime.Queue-{queueId}";
            _clientPipeQueue = new ClientPipeQueue(pipeName);
        }

        public void Dispose()
        {
            _clientPipeQueue.Dispose();
        }

        public override async Task Start()
        {
            // The connection is awaited before the loop starts because the loop runs only while
            // IsConnected is true. Without the await, the first check could fail and the loop
            // would end at once.
            await _clientPipeQueue.Connect();
            ListenForCommands();
        }

        private void ListenForCommands()
        {
            // The task is not awaited, so Start returns as soon as the loop is scheduled. Any
            // exception inside an iteration is caught there, and the loop goes on to the next
            // read.
            Task.Run(async () =>
            {
                while (_clientPipeQueue.IsConnected)
                {
                    try
                    {
                        // A null result means no command was read this time. The loop then sleeps
                        // 100 ms before checking the connection again, so it does not spin the
                        // CPU.
                        var cmd = _clientPipeQueue.ReadCommandFromPipe();

                        if (cmd == null)
                        {
                            await Task.Delay(100);
                            continue;
                        }
                        
                        // The full DebugPrint text is built only when IPC logging is on, so normal
                        // runs skip that work.
                        if (ChimeSettings.Logging.LogIpc)
                            DebugCommand(cmd);

                        HandleCommand(cmd);

                    }
                    catch (Exception ex)
                    {
                        // This is logged once per failing iteration. The while condition is
                        // checked again afterwards, so the loop keeps going while the pipe stays
                        // connected.
                        Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                    }
                }
            });
        }

        /// <summary>
        /// If DebugPrint throws, the method falls back to ToString, so a debug line is still
        /// written for every command that reaches it.
        /// </summary>
        private static void DebugCommand(IpcCommand cmd)
        {
            string printed;
            try
            {
                printed = cmd.DebugPrint();
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                printed = cmd.ToString();
            }

            Log.Debug($"Received command {cmd.GetType().Name} {printed}\r\n");
        }

        /// <summary>
        /// Routes the command by its runtime type, and the first case that matches is the one that
        /// runs. Any command type not listed matches nothing and is dropped without a log entry.
        /// Most cases build new event args from the command's fields, while some pass the command
        /// itself or its Arg or Args straight through.
        /// </summary>
        private void HandleCommand(IpcCommand cmd)
        {
            try
            {
                switch (cmd)
                {
               
                    case CompleteSessionCommand completeSessionCommand: RaiseCompleteSession(this, new SessionGuidEventArgs(completeSessionCommand.SessionGuid)); break;
                    case DisableAgentCommand disableAgentCommand: RaiseDisableExpert(this, new ExpertIdEventArgs(disableAgentCommand.ExpertId)); break;
                    case EnableAgentCommand enableAgentCommand: RaiseEnableExpert(this, new ExpertIdEventArgs(enableAgentCommand.ExpertId)); break;
                    case ExpertChatsTodayCommand expertChatsTodayCommand: RaiseExpertChatsTodayChanged(this, new CurrentChatsTodayEventArgs(expertChatsTodayCommand.ExpertId, expertChatsTodayCommand.ChatsToday)); break;
                    case ExpertConcurrentChatsChangedCommand expertConcurrentChatsChangedCommand: RaiseExpertConcurrentChatsChanged(this, expertConcurrentChatsChangedCommand.Arg); break;
                    case HeartbeatCommand _: RaiseHeartbeat(this, EventArgs.Empty); break;
                    case KillSessionCommand killSessionCommand: RaiseKillSession(this, new SessionGuidEventArgs(killSessionCommand.SessionGuid)); break;
                    case PickChatCommand pickChatCommand: RaisePickChat(this, pickChatCommand); break;
                    case LockAgentCommand lockAgentCommand: RaiseLockAgent(this, lockAgentCommand.Arg); break;
                    case PushSeekerDataCommand pushSeekerData: RaiseSeekerDataReceived(this, pushSeekerData.SeekerGuid, pushSeekerData.SeekerData); break;
                    case ReloadScheduleCommand _: RaiseReloadSchedule(this); break;
                    case RestartAliasCommand restartAliasCommand: RaiseRestartAlias(this, restartAliasCommand.AliasUri); break;
                    case SendCustomStandardReplyCommand sendCustomStandardReplyCommand: RaiseSendCustomStandardReply(this, new SendCustomStandardReplyEventArgs(sendCustomStandardReplyCommand.SessionGuid, sendCustomStandardReplyCommand.Text, sendCustomStandardReplyCommand.ReplyId)); break;
                    case SendSessionFileCommand sendSessionFileCommand: RaiseSendSessionFile(this, new SendSessionFileEventArgs(sendSessionFileCommand.SessionGuid, sendSessionFileCommand.FileName, sendSessionFileCommand.FileUrl)); break;
                    case SendStandardReplyCommand sendStandardReplyCommand: RaiseSendStandardReply(this, new SendStandardReplyEventArgs(sendStandardReplyCommand.SessionGuid, sendStandardReplyCommand.ReplyId)); break;
                    case SetActiveChatCountCommand setActiveChatCountCommand: RaiseSetExpertConcurrentChats(this, new ConcurrentChatsEventArgs(setActiveChatCountCommand.ExpertId, setActiveChatCountCommand.NewCount)); break;
                    case SetTranscriptRequestedCommand setTranscriptRequestedCommand: RaiseSetTranscriptRequestedForSession(this, new RequestTranscriptEventArgs(setTranscriptRequestedCommand.SessionGuid, setTranscriptRequestedCommand.TranscriptRequested)); break;
                    // A shutdown raises this queue's own shutdown only when the command's QueueId
                    // equals this client's QueueId. For example, client 7 receiving QueueId 7
                    // shuts itself down, but receiving QueueId 9 only reports that another queue
                    // is shutting down.
                    case ShutdownQueueCommand shutdownQueueCommand: if (shutdownQueueCommand.QueueId == QueueId) RaiseShutdown(this); else RaiseOtherQueueShutdown(this, shutdownQueueCommand); break;
                    case SyncActiveChatCountsCommand syncActiveChatCountsCommand : RaiseSyncActiveChatCountsEvent(this, syncActiveChatCountsCommand.AgentCounts); break;
                    case TurnOffVirtualAgentsCommand _: RaiseTurnOffVirtualAgentsForQueue(this); break;
                    case TurnOnVirtualAgentsCommand _: RaiseTurnOnVirtualAgentsForQueue(this); break;
                    case UpdateBasicSettingsCommand updateBasicSettingsCommand: RaiseUpdateBasicSettings(this, new UpdateBasicQueueSettingsEventArgs(updateBasicSettingsCommand.QueueName, updateBasicSettingsCommand.Description, updateBasicSettingsCommand.EnableChatTranscripts, updateBasicSettingsCommand.LicenseId, updateBasicSettingsCommand.RestartAlertManager)); break;
                    case UpdateExpertListCommand _: RaiseUpdateExpertList(this); break;
                    case UpdateExpertPoolCommand _: RaiseUpdateExpertPool(this); break;
                    case UpdateQueueRoutingCommand updateQueueRoutingCommand: RaiseUpdateQueueRouting(this, updateQueueRoutingCommand.Args); break;
                    case UpdateRoutingMenuCommand updateRoutingMenuCommand: RaiseUpdateQueueRoutingMenu(this, new UpdateQueueRoutingMenuEventArgs(updateRoutingMenuCommand.ShowInLyncClient, updateRoutingMenuCommand.ShowInWebClient, updateRoutingMenuCommand.RoutingTagTimeout)); break;
                    case UpdateSmtpSettingsCommand _: RaiseUpdateSmtpSettings(this); break;
                    case UpdateTextResourcesCommand _: RaiseUpdateTextResources(this); break;
                    case UpdateVirtualAgentsCommand _: RaiseUpdateVirtualAgentsForQueue(this); break;
                        
                        
                    // This command carries a serialized Bot Framework activity rather than typed
                    // fields, so it goes to a separate method that parses it first.
                    case ActivityCommand activityCmd: HandleActivityCommand(activityCmd); break;
                    case AgentPresencesCommand agentPresencesCmd: RaisePresencesReceived(this, agentPresencesCmd); break;
                    case EndSeekerSessionCommand endSeekerSessionCommand: RaiseEndSeekerSession(this, endSeekerSessionCommand); break;
                    case QueueAvailabilityCommand queueAvailabilityCommand: RaiseOtherQueueAvailabilityChanged(this, queueAvailabilityCommand); break;
                    case LeaveChatCommand leaveChatCommand : RaiseLeaveChat(this, leaveChatCommand); break;
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown by any raised event handler, so a failing subscriber
                // is logged here and does not reach the read loop's own catch.
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Turns the command's JSON into a Bot Framework Activity and raises ActivityReceived with
        /// it. Malformed JSON is logged together with the raw text, and no event is raised.
        /// </summary>
        private void HandleActivityCommand(ActivityCommand activityCmd)
        {
            try
            {
                Activity activity = JsonConvert.DeserializeObject<Activity>(activityCmd.ActivityJson);
                RaiseActivityReceived(this, activity);
            }
            catch ( Exception ex )
            {
                Log.Error($"Error handling bot framework command:\r\n" 
                          + $"{activityCmd.ActivityJson}\r\n", ex);
            }
        }

        /// <summary>
        /// Every outbound method funnels through here. If the pipe is not connected, the message is
        /// logged and dropped with no retry and no error returned to the caller. Otherwise the
        /// message is handed to the pipe queue's EnqueueMessage rather than written from this
        /// method. Exceptions from the connection check or the enqueue are logged and swallowed.
        /// </summary>
        internal void SendMessage(IpcMessage msg)
        {
            try
            {
                if (!_clientPipeQueue.IsConnected)
                {
                    // The full message contents go into the error log only when IPC logging is
                    // enabled. Otherwise only the message type name is recorded.
                    if (ChimeSettings.Logging.LogIpc)
                        Log.Error($"Pipe is not connected, cannot send message {msg.DebugPrint()}\r\n");
                    else
                        Log.Error($"Pipe is not connected, cannot send message {msg.GetType().Name}");
                    return;
                }
                _clientPipeQueue.EnqueueMessage(msg);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        public override void Stop()
        {
            // Stopping simply disposes the pipe queue, so there is no separate stop step.
            Dispose();
        }

        /// <summary>
        /// Each override from here down builds one message object from its arguments and sends it
        /// through SendMessage. They therefore all share its drop-when-disconnected and
        /// log-on-error behaviour.
        /// </summary>
        public override void SetNewSeekerQuestion(string sessionId, string newQuestion)
        {
            SendMessage(new NewSeekerQuestionMessage() { SessionId = sessionId, NewQuestion = newQuestion });
        }

        public override void SignalQueueAvailability(int queueId, bool online)
        {
            SendMessage(new SignalQueueAvailabilityMessage() { QueueId = queueId, Online = online});
        }

        public override void ExpertConcurrentChatsChanged(ExpertConcurrentSeekerChangedEventArgs args)
        {
            SendMessage(new ExpertConcurrentChatsChangedMessage() { Args = args });
        }

        /// <summary>
        /// The client's own QueueId is added to this message, so the caller only supplies the
        /// outcome and a text.
        /// </summary>
        public override void Office365QueueStarted(bool success, string message)
        {
            SendMessage(new QueueStartMessage() { Success = success, Message = message, QueueId = QueueId });
        }

        public override void SignalNewContextWindowTabs(string sessionId, List<ContextWindowTab> customTabs)
        {
            SendMessage(new NewContextWindowTabsMessage() { CustomTabs = customTabs, SessionId = sessionId });
        }
        public override void ExpertChatsTodayChanged(int expertId, int chatsToday)
        {
            SendMessage(new ExpertChatsTodayChangedMessage() { ChatsToday = chatsToday, ExpertId = expertId });
        }
        public override void SessionStateChanged(SessionStateChangedEventArgs args)
        {
            SendMessage(new SessionStateChangedMessage() { Args = args });
        }

        public override void SignalQueueShuttingDown(int queueId, bool terminatingNormally)
        {
            SendMessage(new QueueShutdownMessage() { QueueId = QueueId, TerminatingNormally = terminatingNormally });
        }

        public override void AckHeartbeat(int queueId, QueueHealthMonitor healthMonitor)
        {
            // Passes the caller's health monitor object through unchanged inside the
            // acknowledgement.
            SendMessage(new AckHeartbeatMessage() { QueueId = queueId, HealthMonitor = healthMonitor });
        }

        public override void SignalAliasState(AliasStateEventArgs args)
        {
            SendMessage(new AliasStateMessage() { Arg = args });
        }

        public override void SignalAgentLocked(LockoutAgentEventArgs args)
        {
            SendMessage(new AgentLockedMessage() { Arg = args });
        }

        /// <summary>
        /// Unlike the object-initializer messages above, this message takes the activity through
        /// its constructor.
        /// </summary>
        public override void EnqueueActivity(Activity activity)
        {
            SendMessage(new EnqueueActivityMessage(activity));
        }

        public override void SignalAgentPrompted(PromptAgentEventArgs msg)
        {
            SendMessage(new AgentPromptedMessage(msg));
        }

        /// <summary>
        /// The alert model goes to the message constructor as is, and delivery follows the same
        /// rules as every other outbound message.
        /// </summary>
        public override void SendAlert(HubAlertModel instance)
        {
            SendMessage(new AlertSentMessage(instance));
        }
    }
}
