namespace Chime.Enums
{
    /// <summary>
    /// The state of a chat session.
    /// The values from -2 to 7 are stored in Session.SeekerStatus and must not change: they are
    /// the numbers the queries in QueryableHelpers and ReportData use (1 to 7 are final, see SessionExtensions).
    /// The states from 8 on are only held while the session runs.
    /// The other names are aliases the callers use for the same states.
    /// </summary>
    /// <remarks>
    /// The members are declared in ascending order (the negative values last, as Enum sorts them unsigned),
    /// and in each group the first name (Connected, Dropped, RolledOver, Completed, Disconnected, Deflected,
    /// Invalid, Waiting) stands where Enum.ToString finds it, so that ToString gives that name:
    /// the dashboards show it and the drill-downs parse it as a SessionStateFilter. Keep the order.
    /// </remarks>
    public enum SessionState
    {
        /// <summary>Connected with an agent.</summary>
        AgentFacingAgent = Connected,
        AgentChat = Connected,
        SeekerChat = Connected,
        Connecting = Connected,
        Active = Connected,
        InProgress = Connected,
        Connected = 0,
        INT = Connected,

        /// <summary>The seeker left before an agent answered.</summary>
        SeekerDisconnected = Dropped,
        Aborted = Dropped,
        Dropped = 1,

        TimedOut = 2,

        /// <summary>Rolled over or transferred to another queue.</summary>
        Transferred = RolledOver,
        TransferringStateEnum = RolledOver,
        RolledOver = 3,
        Transferring = RolledOver,

        /// <summary>The chat with the agent ended.</summary>
        Complete = Completed,
        SessionDone = Completed,
        EndedByExpert = Completed,
        EndedBySeeker = Completed,
        Seeker_Closed = Completed,
        Completed = 4,

        /// <summary>The session was cut off: killed by a manager, or the seeker hung up.</summary>
        Killed = Disconnected,
        KilledByExpert = Disconnected,
        Quit = Disconnected,
        Disconnected = 5,
        Interrupted = Disconnected,
        Session_Abandoned = Disconnected,

        QueueUnavailable = 6,

        /// <summary>Resolved by a bot without an agent.</summary>
        Deflected = 7,
        CompletedDeflected = Deflected,
        DeflectStateEnum = Deflected,
        QueueFull = Deflected,

        /// <summary>Not a valid state; also stored for stale sessions that were closed.</summary>
        InvalidState = Invalid,
        Invalid = 8,

        Unknown = 9,
        Bot = 10,
        InterviewStateEnum = 11,
        TransitionToAgent = 12,
        Notifying = 13,
        WaitingTimeoutExceeded = 14,
        WaitingEstimateExceeded = 15,
        ExpertConnecting = 16,
        SeekerConnecting = 17,
        ExpertReconnecting = 18,
        OnHold = 19,
        ReturningSession = 20,
        PostChatSurveyEnum = 21,
        Failed = 22,
        NoExperts = 23,
        Shared_Session_Closed = 24,
        Session_Archived = 25,
        Abandoned = 26,

        /// <summary>The session is over and is removed from the caches.</summary>
        Left = 27,

        /// <summary>Waiting for a pre-chat virtual agent.</summary>
        VirtualAgentWaiting = -2,

        /// <summary>Waiting in the queue for an agent.</summary>
        Initialized = Waiting,
        Waiting = -1,
        Idle = Waiting,
        EXT = Waiting,
        AsyncMessageQueued = Waiting
    }
}
