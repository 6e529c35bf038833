using System;
using System.Collections.Generic;

namespace ChimeSH.Model.Queues
{
    /// <summary>The progress of one Teams app installation: its messages so far and how it ended.</summary>
    public class AppInstallStatus
    {
        public List<string> Messages { get; } = new List<string>();

        public bool IsComplete { get; set; }

        public bool IsError { get; set; }

        /// <summary>
        /// Starts at creation, so an operation that never gets a later message still expires after
        /// a day.
        /// </summary>
        public DateTime LastUpdateUTC { get; set; } = DateTime.UtcNow;
    }
}
