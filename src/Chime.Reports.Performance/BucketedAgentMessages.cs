/*
 * Counts finished chats by how many messages agents sent in them and plots the counts in six fixed
 * buckets, for global and queue views alike. BuildChart selects sessions in the queues and date
 * range that were ended by seeker or expert and had a participating expert, counts each one's
 * agent messages inside the query, and tallies them into buckets. Each bar links to DrillDown with
 * its bucket name. DrillDown reloads the sessions, recounts the messages one session at a time and
 * keeps only those in that bucket.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Chime.Enums;
using Chime.FusionCharts;
using DataLayer;
using DataLayer.Data;
using Chime.ReportUtilities;
using log4net;
using SessionState = Chime.Enums.SessionState;

namespace Chime.Reports.Performance
{
    public class BucketedAgentMessages : IQueueReport, IGlobalReport, IDrillDownReport
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string Title { get { return " Chats by Messages From Agent"; } }
        public string ChartType { get { return "scrollcolumn2d"; } }
        public bool StartOnly { get { return false; } }
        public ReportCategory Category { get { return ReportCategory.Dashboard; } }

        public ChartBase Global(ReportParams p)
        {
            return this.BuildChart(p);
        }

        public ChartBase Queue(ReportParams p)
        {
            return this.BuildChart(p);
        }

		private ChartBase BuildChart(ReportParams p)
		{
			// The context stays open until ToList below runs the query.
			using (var ctx = DataExtensions.GetContext())
			{
				// A message counts as from an agent when its SessionExpertID is set; sessions
				// where no expert participated are left out entirely.
				var r = from s in ctx.Sessions
						where
							p.QueueIds.Contains(s.QueueID) &&
							s.SessionStartTime >= p.StartTime &&
							s.SessionStartTime <= p.EndTime &&
							(s.SeekerStatus == (int)SessionState.EndedBySeeker || s.SeekerStatus == (int)SessionState.EndedByExpert)
								&& s.SessionExperts.Any(se => se.Participated)
						select new { id = s.SessionID, expertMessages = s.Messages.Count(m => m.SessionExpertID != null) };

				var data = r.ToList();

				// These keys serve as both chart labels and drill-down filter values, so they must
				// match the switch cases in DrillDown exactly; each starts at 0 so empty buckets
				// still appear.
				var result = new Dictionary<string, int>
				{
					{"0 msgs", 0},
					{"1-4 msgs", 0},
					{"5-9 msgs", 0},
					{"10-14 msgs", 0},
					{"15-29 msgs", 0},
					{"> 30 msgs", 0},
				};

				foreach (var o in data)
				{
					var msgCount = o.expertMessages;
					// Upper bounds are exclusive, e.g. 12 messages fails <1, <5 and <10 and lands
					// in "10-14 msgs"; the last bucket takes every count of 30 and above.
					if (msgCount < 1)
					{
						result["0 msgs"]++;
					}
					else if (msgCount < 5)
					{
						result["1-4 msgs"]++;
					}
					else if (msgCount < 10)
					{
						result["5-9 msgs"]++;
					}
					else if (msgCount < 15)
					{
						result["10-14 msgs"]++;
					}
					else if (msgCount < 30)
					{
						result["15-29 msgs"]++;
					}
					else
					{
						result["> 30 msgs"]++;
					}
				}

				var title = "Chats by Number of Agent Messages between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;

				var queueIdStr = p.QueueIds.ConcatQueueIds();
				// Each bar's link carries the full date range plus its bucket key as the filter
				// value.
				var format = new Dictionary<string, List<Tuple<string, string>>>
				{
					{"Number of Messages from Agents", result.Select(dd => new Tuple<string, string>(dd.Value.ToString(CultureInfo.InvariantCulture), this.DrilldownLink(queueIdStr, p.StartTime, p.EndTime, dd.Key))).ToList()}
				};

				var info = ChartInfo.IntData(title);
				info.RotateLabels = 0;
				// Labels and values both enumerate the same unchanged dictionary, so each label
				// stays paired with its count.
				var chart = new MultiSeriesChart(info, result.Select(dd => dd.Key), format);
				chart.LeaveLabelsAlone = true;

				chart.LabelHeader = "Number of Agent Messages";

				chart.CsvHeadings = new List<string> { "Number of Agent Messages", "Number of chats" };
				return chart;
			}
		}

        public GridResult DrillDown(string parameters)
        {
            var x = new DrillDownArgs2(parameters);

            // The state filter passed is Unknown; the ended-state and expert conditions are
            // applied in memory on the next line.
            var sessionStateFilter = SessionStateFilter.Unknown;
            var data = DashboardData.Instance.GetQueueSessionDetailsWithTags(x.Ids, x.StartTime, x.EndTime, sessionStateFilter);
            // Keeps ended sessions plus Unknown ones, and requires an assigned ExpertID rather
            // than a participating expert as the chart query does.
            data = data.Where(s => ((s.SessionState == SessionState.EndedByExpert || s.SessionState == SessionState.Unknown || s.SessionState == SessionState.EndedBySeeker) && s.ExpertID.HasValue)).ToList();

            using (var context = DataExtensions.GetContext())
            {
                foreach (var session in data)
                {
                    // RolledOverTo is reused to hold the agent message count, using the same
                    // non-null SessionExpertID rule as the chart, with one count query per
                    // session.
                    session.RolledOverTo = context.Messages.Count(m => m.SessionID == session.id && m.SessionExpertID != null);
                }
            }

            // Ranges mirror the chart buckets; a filter value that matches no case leaves every
            // row in.
            switch (x.FilterParam)
            {
                case "0 msgs":
                    data = data.Where(s => s.RolledOverTo == 0).ToList();
                    break;
                case "1-4 msgs":
                    data = data.Where(s => s.RolledOverTo >= 1 && s.RolledOverTo < 5).ToList();
                    break;
                case "5-9 msgs":
                    data = data.Where(s => s.RolledOverTo >= 5 && s.RolledOverTo < 10).ToList();
                    break;
                case "10-14 msgs":
                    data = data.Where(s => s.RolledOverTo >= 10 && s.RolledOverTo < 15).ToList();
                    break;
                case "15-29 msgs":
                    data = data.Where(s => s.RolledOverTo >= 15 && s.RolledOverTo < 30).ToList();
                    break;
                case "> 30 msgs":
                    data = data.Where(s => s.RolledOverTo >= 30).ToList();
                    break;
            }

            data = data.OrderBy(i => i.id).ToList();

            var result = data.BasicDetailsGrid(timeZone: null);
            // Shows the message count held in RolledOverTo as its own grid column.
            result.labels.Add(new FusionCharts.GridLabel("Messages from Agent", "RolledOverTo"));
            x.QueueIds.Length.AddQueueNameColumnForGlobals(data, result);
            return result;
        }
    }
}
