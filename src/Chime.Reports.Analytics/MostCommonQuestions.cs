/*
 * Builds a pie chart of how often keywords appear in session questions for one queue and time
 * window. It also answers a drill-down from a slice with the sessions whose question contains that
 * keyword. Each slice's link packs the queue id, the window and the keyword, and DrillDown unpacks
 * them through DrillDownArgs2 before filtering.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;

namespace Chime.Reports.Analytics
{
    public class MostCommonQuestions : IQueueReport, IDrillDownReport
    {
        public bool StartOnly
        {
            get { return false; }
        }

        public string Title
        {
            get { return "Most Common Question Keywords"; }
        }

        public string ChartType
        {
            get { return "pie3d"; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Analytics; }
        }

        public ChartBase Queue(ReportParams p)
        {
            var counts = QuestionParser.CountKeywords(DashboardData.Instance.GetSessionQuestions(p.QueueId, p.StartTime, p.EndTime));
            // Takes the first 20 entries in whatever order CountKeywords yields them; fewer
            // entries simply give fewer slices.
            var top20 = counts.Take(20).ToList();
            // Counts are written with the invariant culture so the value string never picks up the
            // server's digit grouping.
            var chart = new Chart(ChartInfo.IntData("Most Common Question Keywords between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted), top20.Select((kv) => new ChartData(kv.Key, kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), this.DrilldownLink(p.QueueId.ToString(), p.StartTime, p.EndTime, kv.Key))).ToArray()) { LeaveLabelsAlone = true };
            if (p.IsCsv) {
                chart.CsvHeadings.Add("Question Keyword");
                chart.CsvHeadings.Add("Occurences");
            }
            return chart;
        }

		public GridResult DrillDown(string parameters)
		{
            var args = new DrillDownArgs2(parameters);
			var data = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, SessionStateFilter.All);
			// Rows are sorted by session id after filtering so the drill-down grid has a stable
			// order.
			data = data.Where((se) => QuestionParser.ContainsKeyword(se.question, args.FilterParam)).OrderBy(i => i.id).ToList();
			var grid = GridHelpers.BasicDetailsGrid(data);
			DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, data, grid);
			return grid;
		}
	}
}
