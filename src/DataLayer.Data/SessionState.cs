namespace DataLayer.Data
{
    /// <summary>
    /// The <see cref="Session.SeekerStatus"/> values the session log (SessionLoggingData) sets itself.
    /// New sessions start at -2; 1 to 7 are final states (see SessionExtensions.SetState).
    /// </summary>
    public enum SessionState
    {
        /// <summary>Waiting in the queue while the session is routed to an agent.</summary>
        Routing = -1,

        /// <summary>An agent accepted the chat and is connected with the seeker.</summary>
        Initialized = 0,

        /// <summary>The chat with the agent ended.</summary>
        Completed = 4
    }
}
