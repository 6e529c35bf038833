/*
 * Draws a pie chart of session counts per problem tag for the selected queues; the global and
 * queue entry points produce the same chart. Each slice links to a drill-down with its tag as the
 * filter key. DrillDown refetches tagged session details over the link's range, keeps the rows
 * whose ProblemTag contains that key, sorts them by id and returns a basic details grid, adding a
 * queue-name column based on the queue count.
 */
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using DataLayer.DTOs;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Chime.Reports.Analytics
{
    public class SessionsByProblemTag : IGlobalReport, IQueueReport, IDrillDownReport
    {
        public bool StartOnly => false;
        public string Title => "Sessions by Problem Tag";
        public string ChartType => "pie3d";
        public ReportCategory Category => ReportCategory.Analytics;

        public ChartBase Global(ReportParams p)
        {
            return SessionByProblemTag(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            return SessionByProblemTag(p);
        }

        private ChartBase SessionByProblemTag(ReportParams p)
        {
            var data = ReportData.Instance.GetProblemTagCounts(p.QueueIds, p.StartTime, p.EndTime);
            var queueIdStr = p.QueueIds.ConcatQueueIds();
            // Each data pair maps a tag name to its count. The count is written with the invariant
            // culture, and LeaveLabelsAlone is set on the chart.
            var retval = new Chart(ChartInfo.IntData($"Sessions by Problem Tag between {p.StartTimeFormatted} and {p.EndTimeFormatted}"),
                data.Select(kv => new ChartData(kv.Key, kv.Value.ToString(CultureInfo.InvariantCulture),this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, kv.Key))).ToArray())
            { LeaveLabelsAlone = true };


            // The heading pair is added only for CSV export, naming the tag and count columns in
            // that order.
            if (p.IsCsv)
            {
                retval.CsvHeadings.Add("Problem Tag");
                retval.CsvHeadings.Add("Chat Sessions");
            }

            return retval;
        }

        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);
            var result = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, SessionStateFilter.NoFilter);
            // NoFilter on the fetch means session state does not narrow the rows; only the tag
            // match below does, followed by ordering by id.
            result = result.Where(se => se.ProblemTag.Contains(args.FilterParam)).OrderBy(i => i.id).ToList();
            var returnValue = GridHelpers.BasicDetailsGrid(result, false);
            DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, result, returnValue);
            return returnValue;
        }
    }
}
