/*
 * Defines the contract between a queue host and its inter-process channel. Incoming traffic
 * appears as public events that the host subscribes to, and outgoing notices go through abstract
 * methods that a concrete client implements. When a subclass receives a message from a monitor, an
 * admin tool or another queue, it calls the matching protected Raise method, which passes the
 * sender and arguments to the event's Raise extension. The event-argument classes further down
 * carry the payloads; many are keyed by a session string through SessionGuidEventArgs or by an
 * integer expert id through ExpertIdEventArgs. The class holds no state apart from its event
 * delegates.
 */
using System;
using System.Collections.Generic;
using Chime.IPC;
using Chime.IPC.Commands;
using DataLayer.DTOs.Health;
using DataLayer.DTOs.Alert;
using Microsoft.Bot.Schema;
using QueueBot.Interfaces;

namespace LyncOnlineQueue
{
    /// <summary>
    /// Every Raise helper is protected, so only a derived client can fire these events; code
    /// outside the hierarchy can only subscribe or unsubscribe.
    /// </summary>
    public abstract class IpcClientBase
    {
        /// <summary>
        /// Raised with EventArgs.Empty, so subscribers learn nothing about the reason and can only
        /// inspect the sender.
        /// </summary>
        public event EventHandler Shutdown;
        protected void RaiseShutdown(object sender)
        {
            Shutdown.Raise(sender, EventArgs.Empty);
        }

        /// <summary>
        /// The argument type is the received ShutdownQueueCommand itself rather than a wrapper, so
        /// handlers read its fields directly.
        /// </summary>
        public event EventHandler<ShutdownQueueCommand> OtherQueueShutdown;
        protected void RaiseOtherQueueShutdown(object sender, ShutdownQueueCommand args)
        {
            OtherQueueShutdown.Raise(sender, args);
        }

        /// <summary>
        /// This event and the Update and TurnOff events that follow carry no payload, so a handler
        /// must fetch the queue's current virtual-agent settings itself.
        /// </summary>
        public event EventHandler TurnOnVirtualAgentsForQueue;
        protected void RaiseTurnOnVirtualAgentsForQueue(object sender)
        {
            TurnOnVirtualAgentsForQueue.Raise(sender, EventArgs.Empty);
        }

        public event EventHandler UpdateVirtualAgentsForQueue;
        protected void RaiseUpdateVirtualAgentsForQueue(object sender)
        {
            UpdateVirtualAgentsForQueue.Raise(sender, EventArgs.Empty);
        }

        public event EventHandler TurnOffVirtualAgentsForQueue;
        protected void RaiseTurnOffVirtualAgentsForQueue(object sender)
        {
            TurnOffVirtualAgentsForQueue.Raise(sender, EventArgs.Empty);
        }

        /// <summary>
        /// This event and the ReloadSchedule, SmtpSettings, TextResources and ExpertPool events
        /// below are bare reload signals; each passes EventArgs.Empty, so subscribers reload from
        /// their own source.
        /// </summary>
        public event EventHandler UpdateExpertList;
        protected void RaiseUpdateExpertList(object sender)
        {
            UpdateExpertList.Raise(sender, EventArgs.Empty);
        }

        public event EventHandler ReloadSchedule;
        protected void RaiseReloadSchedule(object sender)
        {
            ReloadSchedule.Raise(sender, EventArgs.Empty);
        }

        public event EventHandler UpdateSmtpSettings;
        protected void RaiseUpdateSmtpSettings(object sender)
        {
            UpdateSmtpSettings.Raise(sender, EventArgs.Empty);
        }

        public event EventHandler UpdateTextResources;
        protected void RaiseUpdateTextResources(object sender)
        {
            UpdateTextResources.Raise(sender, EventArgs.Empty);
        }

        public event EventHandler UpdateExpertPool;

        protected void RaiseUpdateExpertPool(object sender)
        {
            UpdateExpertPool.Raise(sender, EventArgs.Empty);
        }

        /// <summary>
        /// EnableExpert and DisableExpert share ExpertIdEventArgs, so one handler signature can
        /// serve both, with the event chosen telling the direction.
        /// </summary>
        public event EventHandler<ExpertIdEventArgs> EnableExpert;
        protected void RaiseEnableExpert(object sender, ExpertIdEventArgs args)
        {
            EnableExpert.Raise(sender, args);
        }

        public event EventHandler<ExpertIdEventArgs> DisableExpert;
        protected void RaiseDisableExpert(object sender, ExpertIdEventArgs args)
        {
            DisableExpert.Raise(sender, args);
        }

        /// <summary>
        /// KillSession and CompleteSession carry only the session string from SessionGuidEventArgs;
        /// any further details must be looked up by that key.
        /// </summary>
        public event EventHandler<SessionGuidEventArgs> KillSession;
        protected void RaiseKillSession(object sender, SessionGuidEventArgs args)
        {
            KillSession.Raise(sender, args);
        }

        /// <summary>
        /// Forwards the raw PickChatCommand; PickChatEventArgs below has a constructor that copies
        /// the command's session, expert, operation and flag fields into an EventArgs form.
        /// </summary>
        public event EventHandler<PickChatCommand> PickChat;
        protected void RaisePickChat(object sender, PickChatCommand args)
        {
            PickChat.Raise(sender, args);
        }

        public event EventHandler<SessionGuidEventArgs> CompleteSession;
        protected void RaiseCompleteSession(object sender, SessionGuidEventArgs args)
        {
            CompleteSession.Raise(sender, args);
        }

        public event EventHandler<QueueRoutingArgs> UpdateQueueRouting;
        protected void RaiseUpdateQueueRouting(object sender, QueueRoutingArgs args)
        {
            UpdateQueueRouting.Raise(sender, args);
        }

        /// <summary>
        /// The arguments bundle two client-specific menu switches and a timeout, so a single event
        /// updates the routing menu for both client kinds at once.
        /// </summary>
        public event EventHandler<UpdateQueueRoutingMenuEventArgs> UpdateQueueRoutingMenu;
        protected void RaiseUpdateQueueRoutingMenu(object sender, UpdateQueueRoutingMenuEventArgs args)
        {
            UpdateQueueRoutingMenu.Raise(sender, args);
        }

        public event EventHandler<SendStandardReplyEventArgs> SendStandardReply;
        protected void RaiseSendStandardReply(object sender, SendStandardReplyEventArgs args)
        {
            SendStandardReply.Raise(sender, args);
        }

        public event EventHandler<SendCustomStandardReplyEventArgs> SendCustomStandardReply;
        protected void RaiseSendCustomStandardReply(object sender, SendCustomStandardReplyEventArgs args)
        {
            SendCustomStandardReply.Raise(sender, args);
        }

        public event EventHandler<SendSessionFileEventArgs> SendSessionFile;
        protected void RaiseSendSessionFile(object sender, SendSessionFileEventArgs args)
        {
            SendSessionFile.Raise(sender, args);
        }

        public event EventHandler<RequestTranscriptEventArgs> SetTranscriptRequestedForSession;
        protected void RaiseSetTranscriptRequestedForSession(object sender, RequestTranscriptEventArgs args)
        {
            SetTranscriptRequestedForSession.Raise(sender, args);
        }

        public event EventHandler<UpdateBasicQueueSettingsEventArgs> UpdateBasicSettings;
        protected void RaiseUpdateBasicSettings(object sender, UpdateBasicQueueSettingsEventArgs args)
        {
            UpdateBasicSettings.Raise(sender, args);
        }

        /// <summary>
        /// The abstract ExpertConcurrentChatsChanged further down takes the same argument type;
        /// this event informs local subscribers, while the abstract method leaves the outgoing side
        /// to the subclass.
        /// </summary>
        public event EventHandler<ExpertConcurrentSeekerChangedEventArgs> ExpertConcurrentChatsChangedEvent;

        /// <summary>
        /// Updates all subscribers with changes of the expert current concurrent chat counts.
        /// </summary>
        /// <param name="sender">The object the rises the event.</param>
        /// <param name="args">The event arguments.</param>
        protected void RaiseExpertConcurrentChatsChanged(object sender, ExpertConcurrentSeekerChangedEventArgs args)
        {
            ExpertConcurrentChatsChangedEvent.Raise(sender, args);
        }

        // Command DTO's received from another queue
        public event EventHandler<ConcurrentChatsEventArgs> SetExpertConcurrentChatsEvent;
        /// <summary>
        /// The payload pairs the expert id with NewConversationCount, the value the receiving queue
        /// is asked to set.
        /// </summary>
        protected void RaiseSetExpertConcurrentChats(object sender, ConcurrentChatsEventArgs args)
        {
            SetExpertConcurrentChatsEvent.Raise(sender, args);
        }

        /// <summary>
        /// The payload is a bare Dictionary&lt;int, int&gt; with no wrapper class, so the meaning
        /// of its keys and values rests on the code that builds it.
        /// </summary>
        public event EventHandler<Dictionary<int, int>> SyncActiveChatCountsEvent;
        protected void RaiseSyncActiveChatCountsEvent(object sender, Dictionary<int, int> args)
        {
            SyncActiveChatCountsEvent.Raise(sender, args);
        }

        /// <summary>
        /// Pairs with the abstract ExpertChatsTodayChanged(int, int); that method takes the two
        /// numbers separately, while this event wraps them in CurrentChatsTodayEventArgs.
        /// </summary>
        public event EventHandler<CurrentChatsTodayEventArgs> ExpertChatsTodayChangedEvent;

        /// <summary>
        /// Updates all subscribers with changes of the expert current chat count.
        /// </summary>
        /// <param name="sender">The object the rises the event.</param>
        /// <param name="args">The event arguments.</param>
        protected void RaiseExpertChatsTodayChanged(object sender, CurrentChatsTodayEventArgs args)
        {
            ExpertChatsTodayChangedEvent.Raise(sender, args);
        }

        public event EventHandler Heartbeat; // Monitor has asked us for a status update.
        /// <summary>
        /// Unlike most helpers here, this one forwards whatever EventArgs the caller supplies
        /// instead of substituting EventArgs.Empty.
        /// </summary>
        protected void RaiseHeartbeat(object sender, EventArgs e)
        {
            Heartbeat.Raise(sender, e);
        }

        public event EventHandler<string> RestartAlias;
        /// <summary>
        /// The only payload is the uri string; no check is made on it here, so null or empty values
        /// reach handlers unchanged.
        /// </summary>
        protected void RaiseRestartAlias(object sender, string uri)
        {
            RestartAlias.Raise(sender, uri);
        }

        public event EventHandler<LockoutAgentEventArgs> LockAgent; // A request has come from the admin tools to temporarily lock an agent out of the queue (when they are idle).
        protected void RaiseLockAgent(object sender, LockoutAgentEventArgs args)
        {
            LockAgent.Raise(sender, args);
        }

        public event EventHandler<UpdateSeekerDataEventArgs> SeekerDataRecieved; // A seeker has recieved data from another bot
        /// <summary>
        /// Builds the event arguments itself, so callers pass the key and dictionary separately.
        /// </summary>
        protected void RaiseSeekerDataReceived(object sender, string seekerKey, Dictionary<string, string> seekerData)
        {
            // seekerKey becomes the SessionGuid of the new arguments, so handlers read the
            // seeker's key through that property.
            SeekerDataRecieved.Raise(sender, new UpdateSeekerDataEventArgs(seekerKey, seekerData));
        }

        public event EventHandler<Activity> ActivityRecieved;
        /// <summary>
        /// The payload is a Bot Framework Activity from Microsoft.Bot.Schema, passed on as
        /// received.
        /// </summary>
        protected void RaiseActivityReceived(object sender, Activity activity)
        {
            ActivityRecieved.Raise(sender, activity);
        }

        public event EventHandler<AgentPresencesCommand> PresencesRecieved; // We have been update on the LYNC presence status of all users.
        protected void RaisePresencesReceived(object sender, AgentPresencesCommand cmd)
        {
            PresencesRecieved.Raise(sender, cmd);
        }

        public event EventHandler<EndSeekerSessionCommand> EndSeekerSession; // We have been told that a seeker has been disconnected abruptly.
        protected void RaiseEndSeekerSession(object sender, EndSeekerSessionCommand cmd)
        {
            EndSeekerSession.Raise(sender, cmd);
        }

        public event EventHandler<QueueAvailabilityCommand> OtherQueueAvailabilityChanged;
        protected void RaiseOtherQueueAvailabilityChanged(object sender, QueueAvailabilityCommand cmd)
        {
            OtherQueueAvailabilityChanged.Raise(sender, cmd);
        }

        public event EventHandler<LeaveChatCommand> AgentLeaveChat; // Agent has left a conversation
        protected void RaiseLeaveChat(object sender, LeaveChatCommand leaveChatCommand)
        {
            AgentLeaveChat.Raise(sender, leaveChatCommand);
        }

        /// <summary>
        /// Start is the only member that returns a Task, so callers can await startup; every other
        /// abstract member is synchronous.
        /// </summary>
        public abstract System.Threading.Tasks.Task Start();

        public abstract void Stop();

        public abstract void SetNewSeekerQuestion(string sessionId, string newQuestion);

        /// <summary>
        /// queueId together with the online flag lets a receiver track availability for each queue
        /// separately.
        /// </summary>
        public abstract void SignalQueueAvailability(int queueId, bool online);

        public abstract void ExpertConcurrentChatsChanged(ExpertConcurrentSeekerChangedEventArgs args);

        public abstract void Office365QueueStarted(bool success, string message);

        /// <summary>
        /// Carries the session id with the list of custom tabs; it is up to the implementation how
        /// an empty or null list is handled.
        /// </summary>
        public abstract void SignalNewContextWindowTabs(string sessionId, List<ContextWindowTab> customTabs);

        public abstract void ExpertChatsTodayChanged(int expertId, int chatsToday);

        public abstract void SessionStateChanged(SessionStateChangedEventArgs args);

        /// <summary>
        /// terminatingNormally lets the receiver tell a planned stop from an abnormal one for the
        /// same queueId.
        /// </summary>
        public abstract void SignalQueueShuttingDown(int queueId, bool terminatingNormally);

        /// <summary>
        /// Answers a Heartbeat event, sending this queue's id together with its health monitor.
        /// </summary>
        public abstract void AckHeartbeat(int queueId, QueueHealthMonitor healthMonitor);

        public abstract void SignalAliasState(AliasStateEventArgs args);

        public abstract void SignalAgentLocked(LockoutAgentEventArgs args);

        /// <summary>
        /// Accepts an Activity for sending; this is the outgoing counterpart of the
        /// ActivityRecieved event.
        /// </summary>
        public abstract void EnqueueActivity(Activity activity);

        public abstract void SignalAgentPrompted(PromptAgentEventArgs msg);

        public abstract void SendAlert(HubAlertModel instance);
    }

    /// <summary>
    /// Unlike most argument classes here, all three properties have public setters, so a handler
    /// can change them before later handlers run.
    /// </summary>
    public class UpdateQueueRoutingMenuEventArgs : EventArgs
    {
        public bool ShowRoutingMenuLyncClient { get; set; }
        public bool ShowRoutingMenuWebClient { get; set; }
        public int RoutingTagMenuTimeout { get; set; }
        
        public UpdateQueueRoutingMenuEventArgs(bool showRoutingMenuLyncClient, bool showRoutingMenuWebClient, int routingTagMenuTimeout)
        {
            ShowRoutingMenuLyncClient = showRoutingMenuLyncClient;
            ShowRoutingMenuWebClient = showRoutingMenuWebClient;
            RoutingTagMenuTimeout = routingTagMenuTimeout;
        }
    }

    /// <summary>
    /// The dictionary reference is stored as given, with no null check or copy, so its contents are
    /// whatever the caller placed in it.
    /// </summary>
    public class UpdateSeekerDataEventArgs : SessionGuidEventArgs
    {
        public Dictionary<string, string> SeekerData { get; private set; }

        public UpdateSeekerDataEventArgs(string sessionGuid, Dictionary<string, string> seekerData)
            : base(sessionGuid)
        {
            SeekerData = seekerData;
        }
    }

    /// <summary>
    /// No event in IpcClientBase uses this type; it pairs a CWE on/off flag with an expert URL.
    /// </summary>
    public class UpdateExpertCweEventArgs: EventArgs
    {
        public bool EnableCWE { get; private set; }
        public string ExpertUrl { get; private set; }

        public UpdateExpertCweEventArgs(bool enableCWE, string expertUrl)
        {
            EnableCWE = enableCWE;
            ExpertUrl = expertUrl;
        }
    }

    /// <summary>
    /// StandardReplyId selects a stored reply, while the custom variant below carries the reply
    /// text itself.
    /// </summary>
    public class SendStandardReplyEventArgs : SessionGuidEventArgs
    {
        public int StandardReplyId { get; private set; }

        public SendStandardReplyEventArgs(string sessionGuid, int standardReplyId)
            : base(sessionGuid)
        {
            StandardReplyId = standardReplyId;
        }
    }

    /// <summary>
    /// OriginalReplyId has a public setter even though the text is set once, so it can be
    /// reassigned after construction.
    /// </summary>
    public class SendCustomStandardReplyEventArgs : SessionGuidEventArgs
    {
        public string StandardReplyText { get; private set; }
        public int OriginalReplyId { get; set; }
        public SendCustomStandardReplyEventArgs(string sessionGuid, string text, int replyId)
            : base(sessionGuid)
        {
            StandardReplyText = text;
            OriginalReplyId = replyId;
        }
    }

    public class SendSessionFileEventArgs : SessionGuidEventArgs
    {
        /// <summary>
        /// Both the file name and the URL are stored as strings without validation, and either can
        /// be null.
        /// </summary>
        public string FileName { get; private set; }

        public string FileUrl { get; private set; }

        public SendSessionFileEventArgs(string sessionGuid, string fileName, string fileUrl)
            : base(sessionGuid)
        {
            FileName = fileName;
            FileUrl = fileUrl;
        }
    }

    public class RequestTranscriptEventArgs : SessionGuidEventArgs
    {
        public bool ChatTranscriptRequested { get; private set; }

        public RequestTranscriptEventArgs(string sessionGuid, bool chatTranscriptRequested)
            : base(sessionGuid)
        {
            ChatTranscriptRequested = chatTranscriptRequested;
        }
    }

    /// <summary>
    /// Bundles several queue settings so that one event applies them together; RestartAlertManager
    /// asks the handler to restart the alert manager as part of that same update.
    /// </summary>
    public class UpdateBasicQueueSettingsEventArgs: EventArgs
    {
        public string QueueName { get; private set; }
        public string Description { get; private set; }
        public bool EnableChatTranscripts { get; private set; }
        public int LicenseId { get; private set; }
        public bool RestartAlertManager { get; private set; }

        public UpdateBasicQueueSettingsEventArgs(string qName, string qDescription, bool enableChatTranscripts, int licenseID, bool restartAlertManager)
        {
            QueueName = qName;
            Description = qDescription;
            EnableChatTranscripts = enableChatTranscripts;
            LicenseId = licenseID;
            RestartAlertManager = restartAlertManager;
        }
    }

    /// <summary>
    /// The session key is kept as a plain string rather than a Guid, and nothing here parses or
    /// validates it, so malformed or empty values pass through.
    /// </summary>
    public class SessionGuidEventArgs : EventArgs
    {
        public string SessionGuid { get; private set; }

        public SessionGuidEventArgs(string sessionGuid)
        {
            SessionGuid = sessionGuid;
        }
    }

    public class PickChatEventArgs : SessionGuidEventArgs
    {
        /// <summary>
        /// These are get-only auto-properties, assigned only in the two constructors, so an
        /// instance cannot be changed after it is built.
        /// </summary>
        public int ExpertId { get; }
        public Guid OperationID { get; }
        public bool IsDecline { get; }
        public bool IsWeb { get; }
        
        public PickChatEventArgs(string sessionGuid, int expertId, Guid operationID, bool isDecline, bool isWeb)
            : base(sessionGuid)
        {
            ExpertId = expertId;
            OperationID = operationID;
            IsDecline = isDecline;
            IsWeb = isWeb;
        }

        /// <summary>
        /// Copies every field of the command, so for the same data both constructors produce equal
        /// property values; a null pickChatCommand throws NullReferenceException in the base call
        /// before the body runs.
        /// </summary>
        public PickChatEventArgs(PickChatCommand pickChatCommand)
            : base (pickChatCommand.SessionGuid)
        {
            ExpertId = pickChatCommand.ExpertId;
            OperationID = pickChatCommand.OperationID;
            IsDecline = pickChatCommand.IsDecline;
            IsWeb = pickChatCommand.IsWeb;
        }
    }

    public class ExpertIdEventArgs : EventArgs
    {
        public int ExpertId { get; private set; }

        public ExpertIdEventArgs(int expertId)
        {
            ExpertId = expertId;
        }
    }

    /// <summary>
    /// newCount is stored without a range check, so zero or negative counts reach handlers as
    /// given; for example (7, 3) yields ExpertId 7 with NewConversationCount 3.
    /// </summary>
    public class ConcurrentChatsEventArgs : ExpertIdEventArgs
    {
        public int NewConversationCount { get; private set; }

        public ConcurrentChatsEventArgs(int expertId, int newCount) : base(expertId)
        {
            NewConversationCount = newCount;
        }
    }

    /// <summary>
    /// Follows the same pattern as ConcurrentChatsEventArgs, but the second number is the expert's
    /// count of chats today rather than current concurrent chats.
    /// </summary>
    public class CurrentChatsTodayEventArgs : ExpertIdEventArgs
    {
        public int NewChatsTodayCount { get; private set; }

        public CurrentChatsTodayEventArgs(int expertId, int newCount): base(expertId)
        {
            NewChatsTodayCount = newCount;
        }
    }
}
