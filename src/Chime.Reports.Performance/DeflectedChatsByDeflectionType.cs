/*
 * Counts deflected chat sessions by the DeflectionReason stored in each session's metadata and
 * charts them with one series per reason. Global makes one column per queue, Queue makes a single
 * column, and DrillDown lists the sessions behind one bar. Each bar value is paired with a
 * drill-down link that carries the raw reason key, so DrillDown filters on that key rather than on
 * the displayed label. Empty or missing reasons are grouped under the key "na" and shown as "Not
 * Specified".
 */
namespace Chime.Reports.Performance
{
    using Chime.FusionCharts;
    using Chime.ReportUtilities;
    using Chime.Utils;
    using DataLayer;
    using DataLayer.Data;
    using DataLayer.DTOs;
    using SessionState = Chime.Enums.SessionState;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    public class DeflectedChatsByDeflectionType
    : IQueueReport, IReport, IDrillDownReport, IGlobalReport
    {
        public string Title
        {
            get
            {
                return "Deflected Chats by Type";
            }
        }

        public string ChartType
        {
            get { return "mscolumn2d"; }
        }

        public bool StartOnly
        {
            get { return false; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Performance; }
        }

        public ChartBase Global(ReportParams p)
        {
            // Maps each display label to one (count, drill-down link) pair per queue, in the same
            // order as cols; padding entries carry a null link.
            Dictionary<string, List<Tuple<string, string>>> dict = new Dictionary<string, List<Tuple<string, string>>>();
            List<string> cols = new List<string>();

            using (QMLyncDataContext db = DataLayer.Data.DataExtensions.GetContext())
            {
                foreach (int queueId in p.QueueIds)
                {
                    var queueName = QueueData.Instance.GetQueueName(queueId);
                    cols.Add(queueName);
                    // ToList fetches the metadata strings before they are parsed into
                    // SeekerDataDictionary, so the parsing and grouping run in memory over the
                    // fetched rows rather than inside the database query.
                    var counts = db.Sessions
                        .Where(s => s.QueueID == queueId &&
                                    s.SessionStartTime >= p.StartTime &&
                                    s.SessionStartTime <= p.EndTime &&
                       s.SeekerStatus == (int)SessionState.Deflected)
                       .Select(s => s.MetaData)
                       .ToList()
                        .Select(s => new SeekerDataDictionary(s))
                        .Select((SeekerDataDictionary sd) => string.IsNullOrEmpty(sd.Get("DeflectionReason")) ? "na" : sd.Get("DeflectionReason"))
                        .GroupBy(s => s)
                        .ToDictionary(r => r.Key, r => r.Count());
                    foreach (var r in counts)
                    {
                        // A space is inserted before every capital letter and the leading space
                        // trimmed, so "NoAgentsAvailable" becomes "No Agents Available".
                        var label = (r.Key == "na") ? "Not Specified" :  Regex.Replace(r.Key, "[A-Z]", " $0").Trim();
                        // cols already includes the current queue, so the earlier queues number
                        // cols.Count - 1. With three queues, a reason first seen at the third gets
                        // two zeros followed by its count.
                        if (!dict.ContainsKey(label))
                        {
                            // a 0 for each queue before this one
                            dict[label] = Enumerable.Repeat(new Tuple<string, string>("0", null), cols.Count - 1).ToList();
                        }
                        dict[label].Add(new Tuple<string, string>(r.Value.ToString(), this.DrilldownLink(queueId.ToString(), p.StartTime, p.EndTime, r.Key)));
                    }

                    // a 0 for this queue in each reason it lacks
                    foreach (var series in dict.Values.Where(s => s.Count < cols.Count))
                    {
                        // After each queue, every series holds exactly cols.Count entries, so each
                        // value stays lined up with its queue column.
                        series.Add(new Tuple<string, string>("0", null));
                    }
                }
            }

            ChartBase chart = new MultiSeriesChart(new ChartInfo(Title + " between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted), cols, dict);
            // Customize multiseries chart
            chart.LeaveLabelsAlone = true;
            chart.LabelHeader = "Queue";

            return chart; // Return customized chart
        }

        public ChartBase Queue(ReportParams p)
        {
            Dictionary<string, List<Tuple<string, string>>> dict = new Dictionary<string, List<Tuple<string, string>>>();

            using (QMLyncDataContext db = DataLayer.Data.DataExtensions.GetContext())
            {
                // This is the same counting as Global, restricted to p.QueueId; each reason
                // becomes a single-value series under the one queue column.
                var counts = db.Sessions
                       .Where(s => s.QueueID == p.QueueId &&
                       s.SessionStartTime >= p.StartTime &&
                       s.SessionStartTime <= p.EndTime && s.SeekerStatus == (int)SessionState.Deflected)
                       .Select(s => s.MetaData)
                       .ToList()
                        .Select(s => new SeekerDataDictionary(s))
                        .Select((SeekerDataDictionary sd) => string.IsNullOrEmpty(sd.Get("DeflectionReason")) ? "na" : sd.Get("DeflectionReason"))
                        .GroupBy(s => s)
                        .ToDictionary(r => r.Key, r => r.Count());
                foreach (var r in counts)
                {
                    var label = (r.Key == "na") ? "Not Specified" :  Regex.Replace(r.Key, "[A-Z]", " $0").Trim();
                    // Each reason key appears once in counts, so every label gets a fresh
                    // one-entry list here.
                    dict[label] = new List<Tuple<string, string>>();
                    dict[label].Add(new Tuple<string, string>(r.Value.ToString(), this.DrilldownLink(p.QueueId.ToString(), p.StartTime, p.EndTime, r.Key)));
                }
            }


            var queueName = QueueData.Instance.GetQueueName(p.QueueId);
            ChartBase chart = new MultiSeriesChart(new ChartInfo(Title + " between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted), new string[] { queueName }, dict);
            // Customize multiseries chart
            chart.LeaveLabelsAlone = true;
            chart.LabelHeader = "Queue";

            return chart; // Return customized chart
        }

        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);
            // Fetches all deflected sessions for the queues and time range in the drill-down
            // arguments, then narrows them to one reason in memory.
            List<QueueSessionDetails> rows = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, SessionStateFilter.Deflected);
            string reasonFilter = args.FilterParam;
            // The chart grouped empty and missing reasons as "na", so that key is turned back into
            // the empty string before the exact-equality match below.
            if(reasonFilter == "na")
            {
                reasonFilter = string.Empty;
            }

            // Matching uses the raw reason key from the link, not the spaced display label.
            rows = rows.Where(s => s.SeekerData.Get("DeflectionReason") == reasonFilter).ToList();
                        
            var res = GridHelpers.DeflectedGrid(rows);
            DrillDownHelpers.AddQueueNameColumnForGlobals(args.QueueIds.Length, rows, res);
            return res;
        }
    }
}
