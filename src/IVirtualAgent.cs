using AdaptiveCards;
using System;
using System.Collections.Generic;

/// <summary>
/// Load/unload IVirtualAgents at run-time
/// </summary>
public interface IVirtualAgent
{
    /// <summary>
    /// Called by Chime on plugin load.. 
    /// </summary>
    /// <returns>Tuple of (IsVirtualAgentLoaded, VirtualAgentInformation</returns>
    Tuple<Boolean, VirtualAgentProps> Load();

    /// <summary>
    /// Called by Chime to unload..
    /// </summary>
    /// <returns></returns>
    Boolean UnLoad();

    /// <summary>
    /// Give your virtual agent a reference to the plugin manager so it can call back into Chime
    /// </summary>
    /// <param name="pm">The PluginManager.. this gives you what you need to work with the Chime environment</param>
    void SetPluginManager(IPluginManager pm);

    /// <summary>
    /// Virtual Agent State
    /// 
    /// VirtualAgentState.Online - The expert will complete the session requested. 
    /// VirtualAgentState.Offline - The expert will transfer the seeker back out to the queue where it was taken from.
    /// VirtualAgentState.Busy - The expert declines the session and the seeker is put back out at the end of the queue.
    /// </summary>
    /// <returns></returns>
    VirtualAgentState GetState();


    /// <summary>
    /// incoming seeker - lets you know queue name, email, session id, and the question associated with a session.
    /// </summary>
    /// <param name="sessionId">The session id of the offered session</param>
    /// <param name="queueName">queue name a user came from</param>
    /// <param name="queueID">queue id the user is coming from</param>
    /// <param name="email">seeker's email address</param>
    /// <param name="question">seeker's question</param>
    /// <param name="prevState">Previous state of a session --> null if not a transfer </param>
    /// <returns>Return back true to accepted question, false to decline</returns>
    Boolean IncomingSeekerOffer(Int32 sessionId, String queueName, Int32 queueID, string email, string question, PreviousSessionState? prevState);

    /// <summary>
    /// The seeker a session that is connecting..
    /// </summary>
    /// <param name="sessionId">The session id of the session being connected</param>
    /// <returns></returns>
    Boolean SeekerConnected(Int32 sessionId);

    /// <summary>
    /// Indicate a seeker has disconnected.
    /// </summary>
    /// <param name="sessionId">The session id of the session being disconnected</param>
    void SeekerDisconnected(Int32 sessionId);

    /// <summary>
    /// Chat message received from seeker
    /// </summary>
    /// <param name="sessionId">The session id associated with the chat message </param>
    /// <param name="email">The email address of the seeker to determine what session the chat came from</param>
    /// <param name="msg">The seeker that was received.. should raw chat message data</param>
    /// <returns></returns>
    Boolean ReceiveMessage(Int32 sessionId, String email, String msg);
}

/// <summary>
/// Indicate state of a VirtualAgent
/// </summary>
public enum VirtualAgentState
{
    /// <summary>
    /// Online is 0, which makes it the default value of VirtualAgentState.
    /// </summary>
    Online = 0, // session will be connected to the VA
    Busy = 1, // session will be declined
    Offline = 2 // session will be connected to the VA then transferred
}

/// <summary>
/// The Virtual Agent TYPE
/// </summary>
public enum VirtualAgentType
{
    PreConversation = 0, // This Virtual Agent will deal with a seeker before they are connected to queue.
    Conversational = 1, // Mode is used for Intelligent Queus on Chime that are up and transfer the session to an expert...
    PostConversation = 2, // Mode is used to deal with session after initial disconnect..
    AgentConnected = 3,
    /// <summary>
    /// These names take 4 through 11 in order after AgentConnected = 3. Inserting a name among them
    /// renumbers the ones after it, and these numbers are what gets stored as a virtual agent's
    /// Type.
    /// </summary>
    AudioEntry, Experience, Queue, Secondary, Sequence, TextAndHearFeedback, TextAndSeeFeedback, TextEntry,
    /// <summary>
    /// These are aliases with the same values as Conversational (1) and AgentConnected (3). A
    /// switch cannot have cases for both names of a pair, and ToString on 1 or 3 may return either
    /// name.
    /// </summary>
    VirtualSeekerFacing = Conversational, // faces the seeker while an agent is connected
    WhisperAgent = AgentConnected // faces the agents who join the seeker
}

public enum PreviousSessionState
{
    /// <summary>
    /// Values below 0 are states before a seeker is connected, Connected is 0, and values above 0
    /// come after it. Every value is explicit, so adding a new one renumbers nothing.
    /// </summary>
    AutoDeflection = -8,
    Interview = -7,
    Bot = -6,
    Validating = -5,
    RoutingTagMenu = -4,
    PreChatLookup = -3,
    PreWaiting = -2, // Pre Waiting is when a seeker is waiting before they accept the 'session agreement'
    Waiting = -1, // Waiting is when a seeker is queued in the system waiting for a connection
    Connected = 0, // Connected is when a seeker is currently connected to a server
    Dropped = 0x01, // Dropped indicates a seeker has gotten separted from an agent but may reconnect within the queues timer (weird inbetween case)
    TimedOut = 0x02, // TimedOut Session is where a seeker was waiting too long and timed out
    RolledOver = 0x03, // RolledOver UnAssigned session contains additional data informing you which overflow queue its in.
    Completed = 0x04, // Completed is where an agent says "close session", but seeker can continue to use the portal (rating widget)
    Disconnected = 0x05, // Disconnected is when a seeker ends their session (graceful, chat error)
    QueueUnavailable = 0x06, // Queue Unavailable Session is waiting for a queue to start taking Customers again (a closed or system paused queue)
    Deflected = 0x07, // Deflected Session when there are no agents available to take the session in a sessions queue (auto deflection)
    PostConnected = 0x08, // PostConnected post conversation, rating, etc.. typically means expert agreed is connectedto this session
    PostChatSurvey = 0x09, // PostChatSurvey Seeker survey for a completed session (ratings, comments, tags) - post conversation queue, 
    UnableToRouteChat = 0x0A, // session won't or can't accept a chat too many experts, when the experts don't work... they marked busy... this is what happens
};

public enum LoggingLevel
{
    /// <summary>
    /// Values are 0 to 3 in declaration order, so Debug is numerically above Info.
    /// </summary>
    Info,
    Debug,
    Warn,
    Error
}

/// <summary>
/// These are the values for the text resources in Chime
/// </summary>
public enum TextResourceTypes
{
    /// <summary>
    /// Values follow declaration order starting at 0. Inserting a name anywhere except the end
    /// shifts every later value.
    /// </summary>
    WelcomeMessage,
    TempWelcomeMessage,
    QueryPrompt,
    SearchingForExpert,
    NoExpertAvailable,
    AllExpertsBusy,
    ExpertLeft,
    SeekerTransferred,
    PromptExpert,
    ExpertConnected,
    SeekerPickedByOther,
    ExpertHelpText,
    ExpertQueueMessage,
    SeekerLeft,
    ConnectionError,
    SeekerConnected,
    SystemOffline,
    ResendQuestion,
    AlertFooter,
    RoutingTagMenuGreeting,
    RoutingTagMenuOption0,
    RoutingTagMenuInvalidResponse,
    /// <summary>
    /// None sits in the middle of the list and has the value 46, so it is not the default.
    /// default(TextResourceTypes) is WelcomeMessage.
    /// </summary>
    AddedToTeams, AgentConnectedText, AgentDisconnectedText, AgentEndChatText, AgentHelpText, AgentTemplateMessage, BotChoiceString, BotDeflected, BotName, ChatBotMessage, DroppedMessage, EndQueueChat, ExpertsAvailable_StillWaiting, FileTransfer, GraduateQueueJavascriptFunction, HelpText, InterviewResponseResourceType, MemberMentionedBotInTeam, MessageSenderText, NextSessionAgentCrd, NextSessionCrd, NextSessionGoneCrd, NextSessionInqCrd, NoExpert_StillWaiting, None, PostChatFeedbackAcknowledgement, PostchatAckResourceType, PostctsurveyAutoDeflectResourceType, PostctsurveyDeflectResourceType, PostctsurveyResourceType, QueueSystemOffline, RepeatResourceType, RoutingTagHeaderMentionRequest, RoutingTagPromptTeamsMCS, SeekerHangUp, SeekerTemplateMessage, SessionDonePostChat, SubmitButtonText, Success, SysTextVariableReplace, TransferChat, TransferResourceType, WEBCHAT_OFFLINE, WebInviteToChatText, XferAccepted, XferDeclined, XferFailed
}
