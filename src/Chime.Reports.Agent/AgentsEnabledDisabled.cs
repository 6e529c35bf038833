/*
 * Lists the times an agent was enabled or disabled in a queue within the report range, along with
 * who made the change. Queue opens a database context and pulls the matching change records with
 * both people's names. It then formats each row with the user's time offset into a grid.
 */
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer.Data;

namespace Chime.Reports.Agent
{
    public class AgentsEnabledDisabled : IQueueReport
    {
        public string Title
        {
            get { return "Agents Enabled/Disabled in Queue"; }
        }

        public string ChartType
        {
            get { return "extjsgrid"; }
        }

        public bool StartOnly
        {
            get { return false; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Agent; }
        }

        public ChartBase Queue(ReportParams p)
        {
            using (var db = DataExtensions.GetContext())
            {
                // Both range bounds are inclusive, so a change exactly at StartTime or EndTime is
                // shown.
                var records = db.QueueAgentDisabilities.Where(e => e.QueueID == p.QueueId && e.Timestamp >= p.StartTime && e.Timestamp <= p.EndTime);
                // ToList runs the query while the context is still open; the formatting below then
                // works on the loaded rows in memory.
                var data = records
                    .Select(e => new
                                     {
                                         e.Timestamp,
                                         e.BecameAvailable,
                                         AgentFN = e.Expert.FirstName,
                                         AgentLN = e.Expert.LastName,
                                         ChangedByFN = e.ChangedBy.FirstName,
                                         ChangedByLN = e.ChangedBy.LastName
                                     })
                    .ToList();

                // The second argument of each label matches a property name of the row objects
                // built below; in CSV the timestamp heading also names the offset.
                var labels = new[]
                                 {
                                     new GridLabel(p.IsCsv ? "Timestamp (" + p.Offset.DisplayName + ")" : "Timestamp", "Timestamp"),
                                     new GridLabel("Enabled/Disabled", "EnabledDisabled"),
                                     new GridLabel("Agent", "AgentName"),
                                     new GridLabel("Changed By", "ChangedByName")
                                 };
                // A BecameAvailable of true shows as Enabled and false as Disabled; names are
                // first and last name joined with one space.
                return GridHelpers.CustomGrid(
                    data
                        .Select(e => new
                                         {
                                             Timestamp = e.Timestamp.FormatDateTimeWithOffset(p.Offset, "MM/dd/yyyy h:mm tt"),
                                             EnabledDisabled = e.BecameAvailable ? "Enabled" : "Disabled",
                                             AgentName = e.AgentFN + " " + e.AgentLN,
                                             ChangedByName = e.ChangedByFN + " " + e.ChangedByLN
                                         }).ToList(), labels);
            }
        }
    }
}
