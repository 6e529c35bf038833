/*
 * Lists the average agent sentiment score for each session in the selected queues and time span.
 * Global and Queue give the same chart because both read p.QueueIds.
 */
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;

namespace Chime.Reports.Agent
{
	internal class AgentMessageSentiment : IQueueReport, IGlobalReport
	{
		public string Title
		{
			get { return "Average Agent Message Sentiment By Session"; }
		}

		public string ChartType
		{
			get { return "extjsgrid"; }
		}

		public bool StartOnly
		{
			get { return false; }
		}

		public ReportCategory Category { get { return ReportCategory.Agent; } }

		public ChartBase Global(ReportParams p)
		{
			return GetMessageSentimentsByAgent(p);
		}

		public ChartBase Queue(ReportParams p)
		{
			return GetMessageSentimentsByAgent(p);
		}

		private Chime.FusionCharts.Chart GetMessageSentimentsByAgent(ReportParams p)
		{
			p.QueueIds.ConcatQueueIds();

			var results = SentimentData.Instance.GetSeekerOrAgentScoreBySession(p.QueueIds, p.StartTime, p.EndTime, false);

			var chartInfo = ChartInfo.IntData("Average agent sentiment score by session between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted);

			// Each result becomes one row, with its key as the session label, its score as the
			// value and no link.
			var chartData = results.Select(kv => new ChartData(kv.Key.ToString(), kv.Value.ToString(), "")).ToArray();

			var chart = new Chime.FusionCharts.Chart(chartInfo, chartData);
			chart.LeaveLabelsAlone = true;

			// For CSV output the two columns are named SessionId and Sentiment.
			if (p.IsCsv)
			{
				chart.CsvHeadings.Add("SessionId");
				chart.CsvHeadings.Add("Sentiment");
			}

			return chart;
		}
	}
}
