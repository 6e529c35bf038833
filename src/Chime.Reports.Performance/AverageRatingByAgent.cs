/*
 * Charts each agent's mean guest rating as a column and returns the rated sessions behind a chosen
 * column. Queue and Global share one builder. GetAgentRatings supplies rating values grouped by
 * agent key. Each key becomes a bar whose drilldown link carries that key. DrillDown then keeps
 * only sessions whose expert field equals the key passed as its filter parameter.
 */
using System.Collections.Generic;
using System.Linq;
using Chime.ReportUtilities;
using Chime.FusionCharts;
using static Chime.ReportUtilities.ReportExtensions;
using DataLayer;
using log4net;
using log4net.Core;

namespace Chime.Reports.Performance
{
    public class AverageRatingByAgent : IQueueReport, IGlobalReport, IDrillDownReport
    {
        public bool StartOnly
        {
            get { return false; }
        }

        public string Title
        {
            get { return "Average Guest Rating by Agent"; }
        }

        public string ChartType
        {
            get { return "column3d"; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Performance; }
        }

        public ChartBase Global(ReportParams p)
        {
            return GetAverageRatingByAgent(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            return GetAverageRatingByAgent(p);
        }



        private ChartBase GetAverageRatingByAgent(ReportParams p)
        {
            var agentRating = DataLayer.ReportData.Instance.GetAgentRatings(p.QueueIds, p.StartTime, p.EndTime);

            var queueIdStr = p.QueueIds.ConcatQueueIds();

            // Each agent's ratings are reduced to their mean; for example, ratings 4, 5 and 3 give
            // 4. Keys must be distinct, because ToDictionary throws on a duplicate.
            var results = agentRating.ToDictionary(agentRating1 => agentRating1.Key,
                agentRating1 => agentRating1.Value.Average());

            var title = "Average Guest Rating by Agent between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;

            // The mean is written with invariant culture so the decimal point is always '.', and
            // Decimals = 2 limits the shown precision, so 4.3333 appears as 4.33.
            var chart = new Chart(new ChartInfo(title, "", "", 1) { Decimals = 2 },
                results.Select(kv => new ChartData(kv.Key, kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ReportExtensions.DrilldownLink(this, queueIdStr, p.StartTime, p.EndTime, kv.Key)))
                .ToArray())
            {
                LeaveLabelsAlone = true
            };
            // Column headings are added only for CSV export, in the same order as the label and
            // value of each data point.
            if (p.IsCsv)
            {
                chart.CsvHeadings.Add("Agent");
                chart.CsvHeadings.Add("Average Guest Rating");
            }

            return chart;
        }

        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);

            var sessions = DashboardData.Instance.GetQueueSessionDetailsWithRating(args.Ids, args.StartTime, args.EndTime);

            // The match is an exact, case-sensitive string comparison against the agent key, and
            // the rows are ordered by session id.
            sessions = sessions.Where(se => se.expert == args.FilterParam).OrderBy(i => i.id).ToList();

            var grid = GridHelpers.BasicDetailsGridWithRating(sessions);

            DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, sessions, grid);
            
            return grid;
        }
    }
}
