using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using DataLayer.Data;

namespace Chime.Reports.Analytics
{
    public partial class NewGuestsSinceDate
    {
        /// <summary>Guests whose first session in the queues started at or after the report's start.</summary>
        private static GridResult GetResults(ReportParams p)
        {
            List<NewGuestRow> rows;
            using (var db = DataExtensions.GetContext())
            {
                // The earliest session is taken over the queues' whole history, so a guest with
                // any session before the start is left out. Filtering happens in memory after the
                // grouped query.
                var firsts = db.Sessions.Where(s => p.QueueIds.Contains(s.QueueID))
                    .GroupBy(s => s.SeekerID)
                    .Select(g => new { SeekerID = g.Key, First = g.Min(s => s.SessionStartTime) })
                    .ToList()
                    .Where(f => f.First >= p.StartTime)
                    .ToDictionary(f => f.SeekerID, f => f.First);
                var ids = firsts.Keys.ToList();
                // The lookup always succeeds because ids come from the keys of firsts.
                rows = db.Seekers.Where(s => ids.Contains(s.SeekerID)).ToList()
                    .Select(s => new NewGuestRow { GuestEmail = s.Email, FirstName = s.FirstName, LastName = s.LastName, FirstInteraction = firsts[s.SeekerID] })
                    .OrderBy(r => r.FirstInteraction)
                    .ToList();
            }

            // Times are adjusted for the report's offset after the rows are built and sorted in
            // UTC.
            AdjustTimezonesForSessions(p.IsCsv, p.Offset, rows);
            var labels = new[]
            {
                p.IsCsv ? FirstInteractionColumn(p.Offset) : new GridLabel("First Interaction", "started"),
                new GridLabel("Name", "Name"),
                new GridLabel("Guest Email", "GuestEmail")
            };
            return GridHelpers.CustomGrid(rows, labels);
        }
    }
}
