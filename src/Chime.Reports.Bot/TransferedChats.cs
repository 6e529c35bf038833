using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using Chime.Utils;
using DataLayer;
using DataLayer.Data;
using SeekerState = Chime.Enums.SeekerState;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;

// ReSharper disable once CheckNamespace
namespace Chime.Reports.Bot
{
    /// <summary>
    /// Pie of answered, deflected and per-target transferred session counts for one queue. Each
    /// slice label doubles as its drill-down filter.
    /// </summary>
    public class TransferedChats : IQueueReport, IDrillDownReport
    {
        public string Title => "Answered vs Transferred vs Deflected Chats";

        public string ChartType => "pie3d";

        public bool StartOnly => false;

        public ReportCategory Category => ReportCategory.Bot;

        public ChartBase Queue(ReportParams p)
        {
            using (var dc = DataExtensions.GetContext())
            {
                // Gets a list of all the queues because we need them to generate the report data
                var queues = QueueData.Instance.GetQueues().ToDictionary(q => q.id, q => q.name);
                // Sessions are chosen by start time and loaded in full so they can be counted
                // several ways in memory.
                var sessions = dc.Sessions.Where(s => s.SessionStartTime >= p.StartTime && s.SessionStartTime <= p.EndTime && s.QueueID == p.QueueId).ToList();

                // Initialize the answered and deflected values for the chat "bars" on the chart
                var summarized = new Dictionary<string, int>
                {
                    ["Answered"] = sessions.Count(s => s.SeekerStatus == SeekerState.Closed),
                    ["Deflected"] = sessions.Count(s => s.SeekerStatus == SeekerState.AutoDeflected)
                };

                // increment the count of the transfers for the corresponding chat bar, with these new key rollover values initialized to 0
                foreach (var s in sessions.Where(s => s.TransferedToQueueID != null))
                {
                    // A transfer to a queue missing from the queue list adds to no slice.
                    if (s.TransferedToQueueID.HasValue && queues.TryGetValue(s.TransferedToQueueID.Value, out var queueName))
                    {
                        // A slice for each target queue is created on its first transfer. For
                        // example, three transfers to one queue give a single slice of 3.
                        if (!summarized.ContainsKey($"Transferred to {queueName}"))
                        {
                            summarized[$"Transferred to {queueName}"] = 0;
                        }
                        summarized[$"Transferred to {queueName}"]++;
                    }
                }

                // build the chart
                var chart = new Chart(ChartInfo.IntData(Title),
                    summarized.Select(kv =>
                        new ChartData(kv.Key, kv.Value.ToString(CultureInfo.InvariantCulture),
                            this.DrilldownLink(p.QueueId.ToString(), p.StartTime, p.EndTime, kv.Key))).ToArray())
                {
                    LeaveLabelsAlone = true
                };

                return chart;
            }
        }

        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);
            List<QueueSessionDetails> conversations;
            if (args.FilterParam == "Answered")
            {
                // We need the original queue ID for this report
                conversations =
                    DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime,
                        SessionStateFilter.Closed);
            }
            else if (args.FilterParam == "Deflected")
            {
                // We need the original queue ID for this report
                conversations =
                    DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime,
                        SessionStateFilter.AutoDeflected);
            }
            else
            {
                // Any filter that is neither "Answered" nor "Deflected" is treated as a transfer
                // slice label.
                conversations = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, SessionStateFilter.Transferred);
                // We are only interested in the conversations that went to the rolled over queue
                var rolledOverName = args.FilterParam.Replace("Transferred to ", string.Empty);
                int? rolledOverId;
                using (var dc = DataExtensions.GetContext())
                {
                    // When several queues share the name, the first one found is used.
                    rolledOverId = dc.Queues.Where(q => q.Name == rolledOverName).FirstOrDefault()?.QueueID;
                }
                // When no queue matches the name, every transferred session is returned
                // unfiltered.
                if (rolledOverId != null)
                {
                    conversations = conversations.Where(s => s.RolledOverTo == rolledOverId).ToList();
                }
            }
            return GridHelpers.BasicDetailsGrid(conversations);
        }
    }
}
