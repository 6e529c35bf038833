using System;
using System.Collections.Generic;

namespace Chime.Utils
{
    /// <summary>
    /// The intervals a report over time is divided into, their time frame, and the format for the report's dates.
    /// </summary>
    public class FormatAndIntervals
    {
        /// <summary>Format string for the dates of the report (e.g. in its title).</summary>
        public string FormatString { get; set; }

        /// <summary>Consecutive intervals (start, end) in UTC; each end is the next start.</summary>
        public List<Tuple<DateTime, DateTime>> Intervals { get; set; }

        /// <summary>The time frame the intervals were made with.</summary>
        public TimeFrames TimeFrame { get; set; }
    }
}
