/*
 * Parses a semicolon-separated drill-down string: part 1 holds comma-separated queue ids, parts 2
 * and 3 hold the time range, and the subclasses also read parts 4 and 5.
 */
using Chime.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Chime.ReportUtilities
{
    public class DrillDownArgs
    {
        public string[] QueueIds { get; private set; }
        public DateTime StartTime { get; private set; }
        public DateTime EndTime { get; private set; }
        /// <summary>
        /// Re-parsed on every read; an id that is not a number throws.
        /// </summary>
        public List<int> Ids { get { return QueueIds.Select(s => Convert.ToInt32(s)).ToList(); } }

        protected string[] Args { get; private set; }

        public DrillDownArgs(string parameters)
        {
            // Part 0 is never read here; a string with too few parts throws when indexed.
            Args = parameters.Split(';');
            // Empty entries are dropped, so "3,,7" gives two queue ids.
            QueueIds = Args[1].Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries);
            // Times without a zone are taken as UTC, and every result is converted to UTC.
            StartTime = DateTime.Parse(Args[2], DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            EndTime = DateTime.Parse(Args[3], DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }

    public class DrillDownArgs2 : DrillDownArgs
    {
        public string FilterParam { get; private set; }

        public DrillDownArgs2(string parameters)
            : base(parameters)
        {
            FilterParam = Args[4];
        }
    }

    public class DrillDownArgs3 : DrillDownArgs
    {
        public string FilterParam { get; private set; }        
        public SessionState SeekerState { get; private set; }

        public DrillDownArgs3(string parameters)
            : base(parameters)
        {
            // Enum.Parse accepts a SessionState name or number and throws on anything else.
            SeekerState = (SessionState)Enum.Parse(typeof(SessionState), Args[4]);
            FilterParam = Args[5];
        }
    }
}
