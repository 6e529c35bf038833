using Chime.Enums;
using DataLayer.DTOs.Dashboard;

namespace DataLayer.DTOs.Monitoring
{
    /// <summary>
    ///     Represents an active session which is supposed to display to manager for monitoring purposes.
    /// </summary>
    public class MonitorSession
    {
        /// <summary>
        ///     Gets or sets the session id.
        /// </summary>
        public int SessionID { get; set; }

        /// <summary>
        ///     Gets or sets the session start time in ISO 8601 (UTC).
        /// </summary>
        public string SessionStartedUTC { get; set; }

        /// <summary>
        ///     Gets or sets the session seeker.
        /// </summary>
        public SeekerStub Seeker { get; set; }

        /// <summary>
        ///     Gets or sets the seeker question.
        /// </summary>
        public string Question { get; set; }

        /// <summary>
        ///     Gets or sets the state of the session.
        /// </summary>
        public SessionState SessionState { get; set; }

        /// <summary>
        ///     Gets the state of the session as a string.
        /// </summary>
        public string SessionStateStr => SessionState.ToString();

        /// <summary>
        ///     Gets or sets the time is seconds session waited in a queue.
        /// </summary>
        public int WaitTimeSeconds { get; set; }

        /// <summary>
        ///     Gets or sets the time in seconds session lasted (in case if connected).
        /// </summary>
        public int ConnectedTimeSeconds { get; set; }

        /// <summary>
        ///     Gets or sets the connected agent name.
        /// </summary>
        public string ConnectedAgentName { get; set; }
        
        /// <summary>
        ///     Gets or sets the session guid.
        /// </summary>
        public string SessionGuid { get; set; }

        /// <summary>
        ///     Gets or sets the queue id.
        /// </summary>
        public int QueueId { get; set; }

        /// <summary>
        ///     Gets or sets the queue name.
        /// </summary>
        public string QueueName { get; set; }

    }
}
