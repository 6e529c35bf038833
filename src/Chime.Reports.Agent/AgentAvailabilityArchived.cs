/*
 * Charts archived counts of available agents as a single Agents Available series. Global and Queue
 * both clamp the request to one day and fetch the counts for p.QueueIds from ReportData. They then
 * label the points in the report's time zone.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer.DTOs.Dashboard;
using Chime.Utils;

namespace Chime.Reports.Agent
{
	public class AgentAvailabilityArchived : IQueueReport, IGlobalReport
	{
		public bool StartOnly { get { return true; } }
		public string Title { get { return "Available Agents over 24 Hours (Archived)"; } }
		public string ChartType { get { return "scrollline2d"; } }
		public ReportCategory Category { get { return ReportCategory.Agent; } }

		private static string GetFormat(bool isCsv)
		{
			if (!isCsv) return "t";
			else return "yyyy MMM dd HH:mm";
		}

		public ChartBase Global(ReportParams p)
		{
			//can only return one archived day at a time.
			var endTime = p.EndTime;

			// Unless the start falls on the current UTC date, the end becomes exactly one day
			// after the start. Example: a start of yesterday 09:00 gives an end of today 09:00.
			if (p.StartTime.Date != System.DateTime.UtcNow.Date)
			{
				endTime = p.StartTime.AddDays(1);
			}

			var update = ReportData.Instance.AgentsAvailableInQueuesOverTimeArchived(p.QueueIds, p.StartTime, endTime);

			// Labels use the short time pattern unless CSV output is requested, and
			// LeaveLabelsAlone is set to true.
			var format = GetFormat(p.IsCsv);
			var keys = update.Select(d => p.ConvertDate(d.Item1, format)).ToList();
			var data = update.Select(d => d.Item2.ToString()).ToList();
			var dataDictionary = new Dictionary<string, List<string>> { { "Agents Available", data } };

			var chart = new MultiSeriesChart(ChartInfo.IntData("Agents Available Over Time for " + p.ConvertDate(p.StartTime, "d") + " "), keys, dataDictionary);
			chart.LeaveLabelsAlone = true;
			chart.LabelHeader = "Date (" + p.Offset.DisplayName + ")";

			return chart;
		}

		public ChartBase Queue(ReportParams p)
		{
			//can only return one archived day at a time.
			var endTime = p.EndTime;

			// Same one-day rule as in Global.
			if (p.StartTime.Date != System.DateTime.UtcNow.Date)
			{
				endTime = p.StartTime.AddDays(1);
			}

			var update = ReportData.Instance.AgentsAvailableInQueuesOverTimeArchived(p.QueueIds, p.StartTime, endTime);

			var format = GetFormat(p.IsCsv);
			var keys = update.Select(d => p.ConvertDate(d.Item1, format)).ToList();
			var data = update.Select(d => d.Item2.ToString()).ToList();
			var dataDictionary = new Dictionary<string, List<string>> { { "Agents Available", data } };

			var chart = new MultiSeriesChart(ChartInfo.IntData("Agents Available Over Time for " + p.ConvertDate(p.StartTime, "d")), keys, dataDictionary);
			chart.LeaveLabelsAlone = true;
			chart.LabelHeader = "Date (" + p.Offset.DisplayName + ")";

			return chart;
		}
	}
}
