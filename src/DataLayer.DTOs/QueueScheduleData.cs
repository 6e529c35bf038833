using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Data;
using Newtonsoft.Json;
using Log = log4net.ILog;
using MethodBase = System.Reflection.MethodBase;
using LogManager = log4net.LogManager;

namespace DataLayer.DTOs
{
    /// <summary>Container for queue schedule data that gets sent to and from the management API</summary>
    public class QueueScheduleData
    {
        /// <summary>Gets queue schedule is valid.</summary>
        public bool IsValid => (new[]
        {
            mondayOn,
            mondayOff,
            tuesdayOn,
            tuesdayOff,
            wednesdayOn,
            wednesdayOff,
            thursdayOn,
            thursdayOff,
            fridayOn,
            fridayOff,
            saturdayOn,
            saturdayOff,
            sundayOn,
            sundayOff
        }).Any(s => !string.IsNullOrEmpty(s)) && OnAndOffTimesAreMatched();
        /// <summary>Gets or sets queue monday on.</summary>
        public string mondayOn { get; set; }
        /// <summary>Gets or sets queue monday off.</summary>
        public string mondayOff { get; set; }

        /// <summary>Gets or sets queue tues day on.</summary>
        public string tuesdayOn { get; set; }
        /// <summary>Gets or sets queue tues day off.</summary>
        public string tuesdayOff { get; set; }

        /// <summary>Gets or sets queue wednesday on.</summary>
        public string wednesdayOn { get; set; }
        /// <summary>Gets or sets queue wednesday off.</summary>
        public string wednesdayOff { get; set; }

        /// <summary>Gets or sets queue thursday on.</summary>
        public string thursdayOn { get; set; }
        /// <summary>Gets or sets queue thursday off.</summary>
        public string thursdayOff { get; set; }

        /// <summary>Gets or sets queue friday on.</summary>
        public string fridayOn { get; set; }
        /// <summary>Gets or sets queue friday off.</summary>
        public string fridayOff { get; set; }

        /// <summary>Gets or sets queue saturday on.</summary>
        public string saturdayOn { get; set; }
        /// <summary>Gets or sets queue saturday off.</summary>
        public string saturdayOff { get; set; }

        /// <summary>Gets or sets queue sunday on.</summary>
        public string sundayOn { get; set; }
        /// <summary>Gets or sets queue sunday off.</summary>
        public string sundayOff { get; set; }

        /// <summary>
        ///     On and off times are matched.
        /// </summary>
        /// <returns>The <see cref="bool" />.</returns>
        public bool OnAndOffTimesAreMatched()
        {
            // Every day needs both an on and an off time, or neither. Only null counts as missing
            // here, while IsValid also treats an empty string as unset.
            if (mondayOn != null && mondayOff == null || mondayOn == null && mondayOff != null)
                return false;
            if (tuesdayOn != null && tuesdayOff == null || tuesdayOn == null && tuesdayOff != null)
                return false;
            if (wednesdayOn != null && wednesdayOff == null || wednesdayOn == null && wednesdayOff != null)
                return false;
            if (thursdayOn != null && thursdayOff == null || thursdayOn == null && thursdayOff != null)
                return false;
            if (fridayOn != null && fridayOff == null || fridayOn == null && fridayOff != null)
                return false;
            if (saturdayOn != null && saturdayOff == null || saturdayOn == null && saturdayOff != null)
                return false;
            if (sundayOn != null && sundayOff == null || sundayOn == null && sundayOff != null)
                return false;
            return true;
        }

        /// <summary>
        /// Null or unparseable input gives null, so a bad string clears that day instead of
        /// failing.
        /// </summary>
        private static DateTime? ConvertScheduleDate(string input)
        {
            // A string without a zone parses as Unspecified, and ToUniversalTime treats that as
            // server-local time. A string with an offset is converted to local first and then back
            // to UTC.
            if (DateTime.TryParse(input, out var time))
            {
                // Logged because the UTC conversion depends on Kind.
                Log.Debug("DateTime Kind: " + time.Kind.ToString());
                return time.ToUniversalTime();
            }

            return null;
        }

        /// <summary>Copies values from DTO to the given entity. <see cref="QueueSchedule.ScheduleMode"/> is set to <c>1</c>.</summary>
        /// <param name="queue">Current queue.</param>
        public void Assign(Data.Queue queue)
        {
            // Reuses the existing schedule entity when there is one. Every call sets the mode to
            // Scheduled, whatever it was before.
            var qs = queue.QueueSchedule ?? new QueueSchedule();
            qs.ScheduleMode = ScheduleModes.Scheduled;
            qs.MondayOn = ConvertScheduleDate(mondayOn);
            qs.MondayOff = ConvertScheduleDate(mondayOff);
            qs.TuedayOn = ConvertScheduleDate(tuesdayOn);
            qs.TuesdayOff = ConvertScheduleDate(tuesdayOff);
            qs.WednesdayOn = ConvertScheduleDate(wednesdayOn);
            qs.WednesdayOff = ConvertScheduleDate(wednesdayOff);
            qs.ThursdayOn = ConvertScheduleDate(thursdayOn);
            qs.ThursdayOff = ConvertScheduleDate(thursdayOff);
            qs.FridayOn = ConvertScheduleDate(fridayOn);
            qs.FridayOff = ConvertScheduleDate(fridayOff);
            qs.SaturdayOn = ConvertScheduleDate(saturdayOn);
            qs.SaturdayOff = ConvertScheduleDate(saturdayOff);
            qs.SundayOn = ConvertScheduleDate(sundayOn);
            qs.SundayOff = ConvertScheduleDate(sundayOff);
            // Needed when a new schedule was created above.
            queue.QueueSchedule = qs;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>
        /// Static, so it is initialized before ConvertScheduleDate can run, even though it is
        /// declared last.
        /// </summary>
        private static readonly Log Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
