/*
 * Builds a per-day view of a queue's schedule. The constructor copies the id and mode from a
 * QueueSchedule row and turns its on and off columns into a dictionary keyed by the lowercase day
 * names "monday" through "sunday". Each value is a ScheduleDay holding that day's pair of nullable
 * times. Without a schedule row it still fills all seven keys, with null times, so a lookup by any
 * day name finds an entry. The alwaysOn flag comes from the caller and is stored whether or not a
 * row exists.
 */
using DataLayer.Data;
using System;
using System.Collections.Generic;

namespace DataLayer.DTOs.Queue
{
    public class QueueWeeklySchedule
    {
        public QueueWeeklySchedule( QueueSchedule schedule, bool alwaysOn )
        {
            this.alwaysOn = alwaysOn;
            if( schedule != null )
            {
                this.id = schedule.QueueScheduleID;
                this.mode = schedule.ScheduleMode;
                this.queueSchedule = new Dictionary<string, ScheduleDay>();
                this.queueSchedule.Add("monday", new ScheduleDay(schedule.MondayOn, schedule.MondayOff));
                this.queueSchedule.Add("tuesday", new ScheduleDay(schedule.TuedayOn, schedule.TuesdayOff));
                this.queueSchedule.Add("wednesday", new ScheduleDay(schedule.WednesdayOn, schedule.WednesdayOff));
                this.queueSchedule.Add("thursday", new ScheduleDay(schedule.ThursdayOn, schedule.ThursdayOff));
                this.queueSchedule.Add("friday", new ScheduleDay(schedule.FridayOn, schedule.FridayOff));
                this.queueSchedule.Add("saturday", new ScheduleDay(schedule.SaturdayOn, schedule.SaturdayOff));
                this.queueSchedule.Add("sunday", new ScheduleDay(schedule.SundayOn, schedule.SundayOff));

            }
            else
            {
                // With no row, id is -1 and mode is AlwaysOff, which marks a missing schedule as
                // distinct from a stored one. alwaysOn is still taken from the argument.
                this.id = -1;
                this.mode = (int)ScheduleModeType.AlwaysOff;
                this.queueSchedule = new Dictionary<string, ScheduleDay>();
                this.queueSchedule.Add("monday", new ScheduleDay(null, null));
                this.queueSchedule.Add("tuesday", new ScheduleDay(null, null));
                this.queueSchedule.Add("wednesday", new ScheduleDay(null, null));
                this.queueSchedule.Add("thursday", new ScheduleDay(null, null));
                this.queueSchedule.Add("friday", new ScheduleDay(null, null));
                this.queueSchedule.Add("saturday", new ScheduleDay(null, null));
                this.queueSchedule.Add("sunday", new ScheduleDay(null, null));
                
            }
        }
        public int id { get; set; }
        public int mode { get; set; }

        public bool alwaysOn { get; set; }
        public Dictionary<string, ScheduleDay> queueSchedule { get; set; }
    }

    /// <summary>
    /// Holds one day's on and off times. Either time may be null, as every day is in the
    /// no-schedule case above.
    /// </summary>
    public class ScheduleDay
    {
        public ScheduleDay(DateTime? on, DateTime? off)
        {
            this.on = on;
            this.off = off;
        }
        public DateTime? on { get; set; }
        public DateTime? off { get; set; }
    }
}
