/*
 * Defines a report that returns the same result for queue and global scope, because both entry
 * points hand their parameters straight to GetResults. The file also holds the row type and
 * helpers that result uses. Rows keep FirstInteraction as a DateTime and expose it as the ISO 8601
 * string "started", the key that FirstInteractionColumn's label binds to.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;

namespace Chime.Reports.Analytics
{
    public partial class NewGuestsSinceDate : IQueueReport, IGlobalReport
    {
        public string Title
        {
            get { return "New Guest Users Since Date"; }
        }

        public string ChartType
        {
            get { return "extjsgrid"; }
        }

        public bool StartOnly
        {
            get { return true; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Analytics; }
        }

        public ChartBase Global(ReportParams p)
        {
            return GetResults(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            return GetResults(p);
        }

        public static GridLabel FirstInteractionColumn(TimeZoneInfo offset)
        {
            return new GridLabel("First Interaction " + offset.DisplayName, "started");
        }

        public class NewGuestRow
        {
            public string GuestEmail { get; set; }
            public DateTime FirstInteraction {get;set;}
            public string started => FirstInteraction.ToString("O");
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public string Name => FirstName + " " + LastName;
        }

        /// <summary>
        /// Shifts first-interaction times from UTC to the report zone in place, but only for CSV
        /// output and a non-UTC zone; other output keeps UTC. With a fixed UTC-5 zone, 14:00
        /// becomes 09:00. Because the source zone is given as UTC, a value whose Kind is Local
        /// makes ConvertTime throw.
        /// </summary>
        private static void AdjustTimezonesForSessions(bool isCsv, TimeZoneInfo offset, List<NewGuestRow> results)
        {
            if (!isCsv || offset.Equals(TimeZoneInfo.Utc)) return;
            foreach (var row in results)
            {
                row.FirstInteraction = TimeZoneInfo.ConvertTime(row.FirstInteraction, TimeZoneInfo.Utc, offset);
            }
        }
    }
}
