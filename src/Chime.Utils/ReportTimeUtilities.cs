using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Chime.Utils
{
    /// <summary>
    /// Time helpers of the reports and dashboards. Times in the database and in report parameters are UTC; the
    /// time zone of the person viewing a report (the "offset") decides how dates are shown and where day and hour
    /// boundaries fall. A null time zone means the server's own.
    /// </summary>
    public static class ReportTimeUtilities
    {
        /// <summary>Longest report drawn in 5 minute intervals.</summary>
        private static readonly TimeSpan FiveMinutelyLimit = TimeSpan.FromHours(3);

        /// <summary>Longest report drawn in 15 minute intervals (a day, plus some slack for rounded ends).</summary>
        private static readonly TimeSpan QuartersLimit = TimeSpan.FromHours(25);

        /// <summary>Longest report drawn in hourly intervals.</summary>
        private static readonly TimeSpan HourLimit = TimeSpan.FromDays(8);

        /// <summary>
        /// Returns the given time zone, or the server's time zone when none is given.
        /// </summary>
        public static TimeZoneInfo GetOffsetOrDefault(TimeZoneInfo offset)
        {
            return offset ?? TimeZoneInfo.Local;
        }

        /// <summary>
        /// Formats a UTC time as local time of the given time zone (null: the server's). Formats that show an
        /// offset ("O", "zzz") show the time zone's offset at that time.
        /// </summary>
        public static string FormatDateTimeWithOffset(this DateTime date, TimeZoneInfo offset, string format)
        {
            try
            {
                var utc = ToUtc(date);
                var zone = GetOffsetOrDefault(offset);
                var local = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utc, zone), DateTimeKind.Unspecified);
                return new DateTimeOffset(local, zone.GetUtcOffset(utc)).ToString(format, CultureInfo.CurrentCulture);
            }
            catch (ArgumentOutOfRangeException)
            {
                // DateTime.MinValue/MaxValue shifted out of range
                return date.ToString(format, CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Chooses the time frame for a report between two times: 5 minutes up to 3 hours, quarter hours up to a
        /// day, hours up to 8 days, days beyond.
        /// </summary>
        public static TimeFrames GetTimeFrame(DateTime startTime, DateTime endTime)
        {
            var span = ToUtc(endTime) - ToUtc(startTime);
            if (span <= FiveMinutelyLimit)
            {
                return TimeFrames.FiveMinutely;
            }

            if (span <= QuartersLimit)
            {
                return TimeFrames.Quarters;
            }

            if (span <= HourLimit)
            {
                return TimeFrames.Hour;
            }

            return TimeFrames.Days;
        }

        /// <summary>
        /// Format string for the dates of a report between two times: the time of day for reports up to a day,
        /// day and hour up to 8 days, the date beyond.
        /// </summary>
        public static string GetFormatString(DateTime startTime, DateTime endTime)
        {
            switch (GetTimeFrame(startTime, endTime))
            {
                case TimeFrames.FiveMinutely:
                case TimeFrames.Quarters:
                    return "h:mm tt";
                case TimeFrames.Hour:
                    return "MMM dd h tt";
                default:
                    return "MMM dd yyyy";
            }
        }

        /// <summary>
        /// Divides the time between start and end into intervals of the time frame chosen by <see cref="GetTimeFrame"/>
        /// and gives the matching format string.
        /// </summary>
        public static FormatAndIntervals GetFormatAndIntervals(DateTime startTime, DateTime endTime, TimeZoneInfo offset = null)
        {
            var timeFrame = GetTimeFrame(startTime, endTime);
            return new FormatAndIntervals
            {
                TimeFrame = timeFrame,
                FormatString = GetFormatString(startTime, endTime),
                Intervals = GetIntervals(timeFrame, startTime, endTime, offset)
            };
        }

        /// <summary>
        /// Divides the time between start and end into consecutive intervals (start, end) in UTC. The first interval
        /// begins at the start rounded down to the time frame's boundary in the given time zone (null: the
        /// server's): 5 or 15 minutes, the full hour, local midnight; except <see cref="TimeFrames.OneHour"/>,
        /// which begins exactly at the start. Each interval ends one step of SQL Server's datetime (3 ms) before the next
        /// begins, as the reports and their queries count times from start to end inclusive; the last one ends at the end,
        /// or 3 ms before it where the end starts the next interval (a day report's end is the next day's start).
        /// </summary>
        public static List<Tuple<DateTime, DateTime>> GetIntervals(TimeFrames timeFrame, DateTime startTime, DateTime endTime, TimeZoneInfo offset = null)
        {
            var zone = GetOffsetOrDefault(offset);
            var start = ToUtc(startTime);
            var end = ToUtc(endTime);
            var intervals = new List<Tuple<DateTime, DateTime>>();

            var current = AlignStart(timeFrame, start, zone);
            while (current < end)
            {
                var next = Next(timeFrame, current, zone);
                if (next <= current)
                {
                    break;
                }

                intervals.Add(new Tuple<DateTime, DateTime>(current, next <= end ? next.AddMilliseconds(-3) : end));
                current = next;
            }

            return intervals;
        }

        /// <summary>
        /// Rounds a time down to the quarter hour.
        /// </summary>
        public static DateTime RoundToQuarterHour(DateTime time)
        {
            var quarter = TimeSpan.FromMinutes(15).Ticks;
            return new DateTime(time.Ticks - time.Ticks % quarter, time.Kind);
        }

        /// <summary>
        /// Average of the time spans; zero for none.
        /// </summary>
        public static TimeSpan AverageTimeSpan(this IEnumerable<TimeSpan> timeSpans)
        {
            var list = (timeSpans ?? Enumerable.Empty<TimeSpan>()).ToList();
            return list.Count == 0 ? TimeSpan.Zero : TimeSpan.FromTicks((long)list.Average(t => (double)t.Ticks));
        }

        /// <summary>
        /// Sum of the time spans; zero for none.
        /// </summary>
        public static TimeSpan SumTimeSpan(IEnumerable<TimeSpan> timeSpans)
        {
            return TimeSpan.FromTicks((timeSpans ?? Enumerable.Empty<TimeSpan>()).Sum(t => t.Ticks));
        }

        private static DateTime ToUtc(DateTime time)
        {
            switch (time.Kind)
            {
                case DateTimeKind.Local:
                    return time.ToUniversalTime();
                case DateTimeKind.Unspecified:
                    return DateTime.SpecifyKind(time, DateTimeKind.Utc);
                default:
                    return time;
            }
        }

        private static TimeSpan Step(TimeFrames timeFrame)
        {
            switch (timeFrame)
            {
                case TimeFrames.FiveMinutely:
                    return TimeSpan.FromMinutes(5);
                case TimeFrames.Minute15:
                case TimeFrames.Quarters:
                    return TimeSpan.FromMinutes(15);
                case TimeFrames.OneHour:
                case TimeFrames.Hour:
                case TimeFrames.BySpecificHour:
                    return TimeSpan.FromHours(1);
                default:
                    return TimeSpan.FromDays(1);
            }
        }

        private static bool IsDaily(TimeFrames timeFrame)
        {
            return timeFrame == TimeFrames.Daily || timeFrame == TimeFrames.Days;
        }

        private static DateTime AlignStart(TimeFrames timeFrame, DateTime utc, TimeZoneInfo zone)
        {
            if (timeFrame == TimeFrames.OneHour)
            {
                return utc;
            }

            var local = TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
            if (IsDaily(timeFrame))
            {
                return LocalToUtc(local.Date, zone, utc - local.TimeOfDay);
            }

            return utc - TimeSpan.FromTicks(local.TimeOfDay.Ticks % Step(timeFrame).Ticks);
        }

        private static DateTime Next(TimeFrames timeFrame, DateTime utc, TimeZoneInfo zone)
        {
            if (!IsDaily(timeFrame))
            {
                return utc + Step(timeFrame);
            }

            var local = TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
            return LocalToUtc(local.Date.AddDays(1), zone, utc.AddDays(1));
        }

        private static DateTime LocalToUtc(DateTime local, TimeZoneInfo zone, DateTime fallback)
        {
            try
            {
                var unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
                if (zone.IsInvalidTime(unspecified))
                {
                    // midnight skipped by a daylight saving change: the day starts an hour later
                    unspecified = unspecified.AddHours(1);
                }

                return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(unspecified, zone), DateTimeKind.Utc);
            }
            catch (ArgumentException)
            {
                return fallback;
            }
        }
    }
}
