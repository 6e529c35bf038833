/*
 * Serves HTTP health endpoints under /API/Health, turning simple probes into a 200 response or a
 * 500 response carrying error text. The HealthMonitor route runs a series of system checks, then
 * compares the enabled queue ids with the queues reported as available and marks any missing queue
 * as terminated. It sends a heartbeat to each available queue, then polls a static dictionary once
 * a second for up to a minute. The dictionary is filled through AddQueueHealthResponse and is
 * shared by all requests. Queues that never reply are reported with an OK process but a bad
 * SignalR status.
 */
#region Usings

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ChimeSH.Model.Admin;
using Chime.DirectoryServices;
using Chime.IPC;
using Chime.IPC.Messages;
using DataLayer;
using DataLayer.DTOs.Health;
using log4net;
using Nancy;

#endregion

namespace ChimeSH.Modules.API
{
    public class HealthAPIModule : NancyModule
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Keyed by queue id and static, so every module instance and every concurrent request
		/// reads and clears the same set of heartbeat replies.
		/// </summary>
		private static readonly ConcurrentDictionary<int, QueueHealthMonitor> QueueHealth = new ConcurrentDictionary<int, QueueHealthMonitor>();

        public HealthAPIModule() : base("/API/Health")
        {
            Get["/Status"] = o =>
            {
                return HealthResponse(() => ChimeService.Running);
            };

            Get["/Status/AD"] = o =>
            {
                return HealthResponse(() => ADHelper.Get().TestConnection().Result);
            };

            Get["/Status/DB"] = o =>
            {
                var model = new StatusPageModel(Context);
                return HealthResponse(() => model.TestSQL());
            };

            Get["/Status/Queue/{id}"] = o =>
            {
                // The lookup on the dynamic route value o.id is wrapped in a Func, so an exception
                // from it is caught and turned into a 500 by HealthResponse.
                var isRunning = new Func<bool>(() => { return QueueController.IsQueueProcessRunning(o.id); });
                return HealthResponse(isRunning, $"Queue {o.id} is not running");
            };

            Get["/Status/Uptime"] = o =>
            {
                return ChimeService.Uptime.ToString();
            };

            Get["Status/HealthMonitor"] = CheckHealthMonitor;
        }

        private static Response HealthResponse(Func<bool> healthFunc, string errorText = null)
        {
            try
            {
                // A true result becomes an empty 200. A false result becomes a 500 whose body is
                // errorText, or empty when errorText is null.
                return healthFunc() ? HttpStatusCode.OK : ((Response)(errorText ?? string.Empty)).WithStatusCode(HttpStatusCode.InternalServerError);
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
                return ((Response) e.Message).WithStatusCode(HttpStatusCode.InternalServerError);
            }
        }

        private object CheckHealthMonitor(dynamic parameters)
        {
            try
            {
				// The same model instance supplies each Test method and the matching error
				// property passed alongside it.
				StatusPageModel model = new StatusPageModel();
                HealthMonitor health = new HealthMonitor();
                // Each call passes a probe, a display label, a delegate for error text and, by
                // ref, the slot in health.System for that check's outcome.
                health.RunSystemHealthCheck(() => ChimeService.Running, "Chime service", () => string.Empty, ref health.System.Service);

                health.RunSystemHealthCheck(() => model.TestServiceAccount(), "Chime service account", () => model.ServiceAccountError, ref health.System.ServiceAccount);

                health.RunSystemHealthCheck(() => model.TestSmtp(), "Chime SMTP service", () => model.SmtpErrors, ref health.System.Smtp);

                health.RunSystemHealthCheck(() => model.TestSQL(), "SQL server", () => model.DBError, ref health.System.SQL);

                health.RunSystemHealthCheck(() => model.TestDirectoryService(), "Active Directory", () => model.DirectoryError, ref health.System.ActiveDirectory);

                // Queues
                try
                {
					// Ids present in the availability map are treated as queues whose process is
					// running.
					List<int> availableQueues = QueueController.GetQueueAvailabilities().Keys.ToList();
                    var expectedQueueIds = QueueData.Instance.GetQueueIds(QueueFilter.enabled);
                    
					if (expectedQueueIds.Any())
                    {
                        // For example, with enabled ids {1,2,3} and available ids {1,3}, queue 2
                        // is added with a Bad process status.
                        var missingQueues = expectedQueueIds.Except(availableQueues);
                        foreach (var missing in missingQueues)
                        {
                            var queueName = QueueData.Instance.GetQueueName(missing);
                            health.Queues.Add(new QueueHealthMonitor(missing, queueName)
                            {
                                Process = HealthStatus.Bad("Process terminated")
                            });
                        }
                    }

					if (availableQueues.Count > 0)
                    {
						// Clearing before sending heartbeats keeps replies from an earlier request
						// from being counted for this one.
						QueueHealth.Clear();
						foreach (var q in availableQueues)
						{
                            IpcPipes.Instance.HeartBeat(q);
                        }

                        // Wait for response from all queues for 1 minute
                        DateTime endTime = DateTime.UtcNow.AddMinutes(1);
                        while (DateTime.UtcNow < endTime)
                        {
                            // The loop exits as soon as every available id has a reply. Otherwise
                            // it sleeps one second and checks again, so the request can block for
                            // about a minute.
                            if (availableQueues.All(QueueHealth.Keys.Contains))
                            {
                                break;
                            }
                            System.Threading.Thread.Sleep(1000);
                        }

                        List<int> reportingQueues = new List<int>();
                        // Every stored reply is added, including one whose id is not in
                        // availableQueues.
                        foreach (var status in QueueHealth)
                        {
                            reportingQueues.Add(status.Key);
                            health.Queues.Add(status.Value);
                        }

                        // For the queues that did not respond to the heartbeat, the process runs but signalR is bad
                        foreach (var q in availableQueues.Except(reportingQueues))
                        {
							var queueName = QueueData.Instance.GetQueueName(q);
							health.Queues.Add(new QueueHealthMonitor(q, queueName)
                            {
                                Process = HealthStatus.OK(),
                                SignalR = HealthStatus.Bad("Failed to respond to heartbeat"),
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    // A queue-check failure is logged and swallowed, so the system results
                    // gathered above are still returned.
                    Log.Error($"Exception checking Queues: {e}");
                }

                var res = NancyUtils.JsonResponse(health);
                // The JSON body is always returned; only the status code follows health.Ok.
                res.StatusCode = health.Ok ? HttpStatusCode.OK : HttpStatusCode.InternalServerError;
                return res;
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
                return ((Response)e.Message).WithStatusCode(HttpStatusCode.InternalServerError);
            }
        }

		public static void AddQueueHealthResponse(AckHeartbeatMessage response)
		{
			// A later reply for the same queue id replaces the earlier one.
			QueueHealth.AddOrUpdate(response.QueueId, response.HealthMonitor, (i, monitor) => response.HealthMonitor);
		}

		public static bool TryGetQueueHealthResponse(int queueId, out QueueHealthMonitor health)
		{
			return QueueHealth.TryGetValue(queueId, out health);
		}

		public static void ClearQueueHealthResponse(int queueId)
		{
			// Removing an id that has no stored reply does nothing.
			QueueHealth.TryRemove(queueId, out _);
		}
	}
}
