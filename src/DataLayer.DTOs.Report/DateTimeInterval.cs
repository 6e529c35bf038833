using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Report
{
    [Serializable]
    public class DateTimeInterval
    {
        public DateTime Start { get; private set; }
        public DateTime End { get; private set; }

        /// <summary>
        /// Strict comparison: touching intervals such as 09:00-10:00 and 10:00-11:00 do not
        /// overlap.
        /// </summary>
        public bool OverlapsWith(DateTimeInterval other)
        {
            // other.Start <= End && other.End >= Start (edges overlap too)
            // other.Start < End && other.End > Start (edges don,t overlap)
            return Start < other.End && End > other.Start;
        }

        public DateTimeInterval(DateTime start, DateTime end)
        {
            this.Start = start;
            this.End = end;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>
        /// Checks to see if a value occurs within the interval bounds, including the bounds
        /// </summary>
        /// <param name="time">Time.</param>
        public bool Contains(DateTime time)
        {
            return time >= Start && time <= End; 
        }

        /// <summary>
        /// Checks to see if the time portion of the passed in value occurs within the interval bounds, including the bounds
        /// </summary>
        /// <param name="time">Time.</param>
        public bool ContainsTime(DateTime time)
        {
            TimeSpan timeOfDay = time.TimeOfDay;
            // Same-day window, bounds inclusive.
            if( Start.TimeOfDay < End.TimeOfDay )
            {
                return timeOfDay >= Start.TimeOfDay && timeOfDay <= End.TimeOfDay;
            }
            else if( End.Date > Start.Date )
            {
                if( timeOfDay >= Start.TimeOfDay )
                {
                    return true;
                }

                if( timeOfDay <= End.TimeOfDay )
                {
                    return true;
                }

                return false;
            }

            // An end time of day at or before the start on the same date, or an end date before
            // the start, never matches.
            return false;
        }

    }
}
