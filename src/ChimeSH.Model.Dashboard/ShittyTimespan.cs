/*
 * Copies a TimeSpan into plain settable properties. Ticks holds the whole length, while Days,
 * Hours, Minutes, Seconds and Milliseconds hold its components; for example, 1 day 2 hours 3
 * minutes gives Days 1, Hours 2, Minutes 3.
 */
using System;


namespace ChimeSH.Model.Dashboard
{
    public class ShittyTimespan
    {
        public long Ticks
        {
            get;
            set;
        }

        public int Days
        {
            get;
            set;
        }

        public int Hours
        {
            get;
            set;
        }

        public int Milliseconds
        {
            get;
            set;
        }

        public int Minutes
        {
            get;
            set;
        }

        public int Seconds
        {
            get;
            set;
        }

        public ShittyTimespan(TimeSpan t)
        {
            Ticks = t.Ticks;
            Days = t.Days;
            Hours = t.Hours;
            Milliseconds = t.Milliseconds;
            Minutes = t.Minutes;
            Seconds = t.Seconds;
        }
    }
}
