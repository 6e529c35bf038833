using System;
using System.Diagnostics;

namespace DataLayer.DTOs.Alert
{
    /// <summary>
    /// An alert instance being delivered by IM, with the timings logged for it.
    /// </summary>
    public class AlertIMAndTiming
    {
        /// <summary>
        /// The stopwatch starts when this object is constructed, so Elapsed counts from
        /// construction.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public AlertIMAndTiming(AlertInstance alert)
        {
            Alert = alert;
        }

        public AlertInstance Alert { get; }
        public TimeSpan Elapsed => _stopwatch.Elapsed;
        /// <summary>
        /// These hold durations recorded by the caller and stay zero until set.
        /// </summary>
        public TimeSpan TimeToGetPresence { get; set; }
        public TimeSpan Finished { get; set; }
        /// <summary>
        /// Null unless a failure has been recorded.
        /// </summary>
        public AlertTimeoutReason Failure { get; set; }
    }
}
