/*
 * Tracks background report work by operation id. The queue methods start the work with Task.Run
 * and store it together with the time it was queued. Callers poll CheckForCompletion and then call
 * GetReport once, which removes the entry. Entries older than an hour are purged only when a new
 * request is added, and an unknown, claimed or purged id makes Find throw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using log4net;

namespace ChimeSH.Model.Reporting
{
    /// <summary>Runs reports in the background by operation id; a finished report is handed out once, unclaimed ones expire.</summary>
    public class ReportDownloadManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly TimeSpan Expiry = TimeSpan.FromHours(1);

        public static ReportDownloadManager Instance { get; } = new ReportDownloadManager();

        /// <summary>
        /// The value pairs the time a request was queued with the request itself; expiry counts
        /// from that time, not from completion.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, KeyValuePair<DateTime, IReportRequest>> _requests = new ConcurrentDictionary<Guid, KeyValuePair<DateTime, IReportRequest>>();

        public Guid QueueReportRequest(ReportParams reportParams, Func<ReportParams, ChartBase> action)
        {
            return Add(new ReportRequest { Params = reportParams, ResultTask = Task.Run(() => action(reportParams)) });
        }

        public Guid QueueDrilldownRequest(string parameters, Func<string, GridResult> action)
        {
            // The action gets the parameters without a trailing ;csv, so "q1;csv" becomes "q1",
            // while Params keeps the suffix.
            var drillDown = parameters.EndsWith(";csv") ? parameters.Substring(0, parameters.Length - ";csv".Length) : parameters;
            return Add(new DrilldownRequest { Params = parameters, ResultTask = Task.Run(() => action(drillDown)) });
        }

        public bool CheckForCompletion(Guid operationId)
        {
            // IsCompleted is also true for a faulted task.
            return Find(operationId).Task.IsCompleted;
        }

        public IReportRequest GetReport(Guid operationId)
        {
            var request = Find(operationId);
            _requests.TryRemove(operationId, out _);
            return request;
        }

        private IReportRequest Find(Guid operationId)
        {
            KeyValuePair<DateTime, IReportRequest> entry;
            if (!_requests.TryGetValue(operationId, out entry))
            {
                throw new ArgumentException("No report operation " + operationId);
            }
            return entry.Value;
        }

        private Guid Add(IReportRequest request)
        {
            var cutoff = DateTime.UtcNow - Expiry;
            foreach (var old in _requests.Where(r => r.Value.Key < cutoff).ToList())
            {
                _requests.TryRemove(old.Key, out _);
            }
            var operationId = Guid.NewGuid();
            _requests[operationId] = new KeyValuePair<DateTime, IReportRequest>(DateTime.UtcNow, request);
            // Faults are logged here whether or not the report is ever claimed.
            request.Task.ContinueWith(t => Log.Error("Report operation " + operationId + " failed", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            return operationId;
        }
    }
}
