namespace Chime.Enums
{
    /// <summary>
    /// Values of Session.SeekerStatus, as the report queries use them
    /// (they are passed as int to the WithState filters). See also <see cref="SessionState"/>.
    /// </summary>
    public static class SeekerState
    {
        /// <summary>Waiting in the queue.</summary>
        public const int Waiting = -1;

        /// <summary>Connected with an agent.</summary>
        public const int Assigned = 0;
        public const int Chatting = Assigned;

        public const int Dropped = 1;
        public const int Aborted = Dropped;

        public const int TimedOut = 2;

        public const int RolledOver = 3;

        /// <summary>The chat with the agent ended.</summary>
        public const int Closed = 4;
        public const int Inactive = Closed;
        public const int Answered = Closed;

        /// <summary>The session was cut off (counted as "disconnected").</summary>
        public const int Completed = 5;
        public const int Interrupted = Completed;

        public const int QueueUnavailable = 6;

        public const int Deflected = 7;
        public const int QueueFull = Deflected;
        public const int AutoDeflected = Deflected;
    }
}
