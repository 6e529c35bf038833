/*
 * Copies a queue schedule's mode and its seven pairs of on/off times into nullable properties,
 * then answers which interval applies on a given day. ScheduleFor turns an instant into a weekday,
 * ScheduleForDay picks that day's pair, and GetIntervalOrNull builds the interval only when both
 * ends exist. ToString renders the whole record as indented JSON.
 */
using System;
using DataLayer.Data;
using DataLayer.DTOs.Report;
using Newtonsoft.Json;

namespace DataLayer.DTOs
{
    public class ScheduleRecord
    {
        /// <inheritdoc />
        public ScheduleRecord(QueueSchedule sched)
        {
            ScheduleMode = sched.ScheduleMode;
            MondayOn = sched.MondayOn;
            MondayOff = sched.MondayOff;
            TuesdayOn = sched.TuedayOn;
            TuesdayOff = sched.TuesdayOff;
            WednesdayOn = sched.WednesdayOn;
            WednesdayOff = sched.WednesdayOff;
            ThursdayOn = sched.ThursdayOn;
            ThursdayOff = sched.ThursdayOff;
            FridayOn = sched.FridayOn;
            FridayOff = sched.FridayOff;
            SaturdayOn = sched.SaturdayOn;
            SaturdayOff = sched.SaturdayOff;
            SundayOn = sched.SundayOn;
            SundayOff = sched.SundayOff;
        }

        public int ScheduleMode { get; set; }
        public DateTime? MondayOn { get; set; }
        public DateTime? MondayOff { get; set; }
        public DateTime? TuesdayOn { get; set; }
        public DateTime? TuesdayOff { get; set; }
        public DateTime? WednesdayOn { get; set; }
        public DateTime? WednesdayOff { get; set; }
        public DateTime? ThursdayOn { get; set; }
        public DateTime? ThursdayOff { get; set; }
        public DateTime? FridayOn { get; set; }
        public DateTime? FridayOff { get; set; }
        public DateTime? SaturdayOn { get; set; }
        public DateTime? SaturdayOff { get; set; }
        public DateTime? SundayOn { get; set; }
        public DateTime? SundayOff { get; set; }
        public DateTimeInterval ScheduleFor(DateTimeOffset now)
        {
            // LocalDateTime converts to the machine's local time zone, so the weekday follows the
            // server's zone: a Monday 23:30 UTC instant read on a UTC+2 server becomes Tuesday
            // 01:30 and selects Tuesday's pair.
            var dayOfWeek = now.LocalDateTime.DayOfWeek;
            return ScheduleForDay(dayOfWeek);
        }

        public DateTimeInterval ScheduleForDay(DayOfWeek dayOfWeek)
        {
            // Each of the seven named days maps to its own on/off pair.
            switch (dayOfWeek)
            {
                case DayOfWeek.Sunday:
                    return GetIntervalOrNull(SundayOn, SundayOff);
                case DayOfWeek.Monday:
                    return GetIntervalOrNull(MondayOn, MondayOff);
                case DayOfWeek.Tuesday:
                    return GetIntervalOrNull(TuesdayOn, TuesdayOff);
                case DayOfWeek.Wednesday:
                    return GetIntervalOrNull(WednesdayOn, WednesdayOff);
                case DayOfWeek.Thursday:
                    return GetIntervalOrNull(ThursdayOn, ThursdayOff);
                case DayOfWeek.Friday:
                    return GetIntervalOrNull(FridayOn, FridayOff);
                case DayOfWeek.Saturday:
                    return GetIntervalOrNull(SaturdayOn, SaturdayOff);
                default:
                    // Reached only when a value outside the seven named days is cast into
                    // DayOfWeek.
                    throw new ArgumentOutOfRangeException(nameof(dayOfWeek), "there's apparently a new day of the week...");
            }
        }

        private static DateTimeInterval GetIntervalOrNull(DateTime? on, DateTime? off)
        {
            // A day with just one end set is treated the same as a day with neither, so callers
            // get null and must handle it as no schedule for that day.
            if (on == null || off == null)
                return null;
            return new DateTimeInterval(on.Value, off.Value);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
