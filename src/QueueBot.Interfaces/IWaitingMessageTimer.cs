namespace QueueBot.Interfaces
{
    /// <summary>
    /// Only Start, Stop and the attempt Count are exposed here, not the interval.
    /// </summary>
    public interface IWaitingMessageTimer
    {
        /// <summary>
        /// Starts the timer
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the timer
        /// </summary>
        void Stop();

        /// <summary>
        /// Count of update attempts
        /// </summary>
        int Count { get; }

    }
}
