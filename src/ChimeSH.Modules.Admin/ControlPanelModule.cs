/*
 * Serves the admin control panel over Nancy: a page redirect, a JSON list of queue processes,
 * start and stop actions for a queue, and a cleanup of old sessions. The constructor requires OWIN
 * authentication and maps each route, and each JSON handler runs inside TryCatchJson2 and
 * MinRoleJson at BasicAdmin. The list starts from the stored queue info. Each started queue is
 * checked against its live process to fill in the PID and memory use, or it is marked stopped. Any
 * ChimeQueueHost process not matched to a queue is then added as a placeholder row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.UI;
using ChimeSH.Model.Common;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;
using InstantUtils;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using Nancy.Security;
using QueueBot.Base;
using Chime.Enums;

namespace ChimeSH.Modules.Admin
{
    public class ControlPanelModule : NancyModule
    {
        static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public ControlPanelModule()
        {
            this.RequiresMSOwinAuthentication();
            Get["/Admin/ControlPanel"] = ControlPanel;
            Get["/Admin/GetControlPanel"] = GetControlPanel;
            Post["/Admin/StopQueue"] = StopQueue;
            Post["/Admin/StartQueue"] = StartQueue;
            Post["/Admin/CloseOldSessions"] = CloseOldSessions;
        }

        private object ControlPanel(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            // Sends the browser to the client-side route for the panel, so this action returns no
            // data itself.
            return Response.AsRedirect("~/#!/admin/panel");
        }

        private object GetControlPanel(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.BasicAdmin, p =>
            {
                // Booleans sort false before true, so descending status puts running queues first,
                // and queues with the same status are sorted by name.
                return NancyUtils.JsonResponse(GetMonitorPanelData().OrderByDescending(q => q.status).ThenBy(q => q.queueName));
            }));
        }

        public static List<LyncOnlineQueueInfo> GetMonitorPanelData()
        {
            List<LyncOnlineQueueInfo> onlineQueues = QueueData.Instance.GetAllQueueProcessInfo();

            foreach (var onlineQueue in onlineQueues)
            {
                if (onlineQueue.status)
                {
                    QueueRecord qrecord = QueueController.GetQueue(onlineQueue.queueID);

                    // A queue stored as started but with no record, no process, or an exited
                    // process is changed to stopped and unavailable, so the panel does not show it
                    // as running.
                    if (qrecord != null && qrecord.QueueProcess != null && !qrecord.QueueProcess.HasExited)
                    {
                        onlineQueue.QueuePID = qrecord.QueueProcess.Id;

                        using (Process qProcess = Process.GetProcessById(onlineQueue.QueuePID))
                        {
                            // Converts private bytes to MiB, for example 104857600 / 1024 / 1024 =
                            // 100.0.
                            onlineQueue.QueueMemoryUsage = qProcess.PrivateMemorySize64 / 1024.0 / 1024.0;
                        }
                    }
                    else
                    {
                        Log.DebugFormat("Queue {0} appears to be started, but it has no PID", onlineQueue.queueID);
                        onlineQueue.status = false;
                        onlineQueue.queueInfo.available = false;
                    }
                }
                else
                {
                    // Stopped queues get PID 0, so a real host process will not match them in the
                    // orphan scan below.
                    onlineQueue.QueuePID = 0;
                }
            }

            // Runs after the PIDs are filled in, because the orphan scan matches live processes
            // against those PIDs.
            GetWeirdProcesses(onlineQueues);
            return onlineQueues;
        }

        /// <summary>
        /// Adds a row for each ChimeQueueHost process whose id matches no queue. The row uses
        /// queueID -1 and "???" names and reports the working set rather than private bytes, so its
        /// memory figure is measured differently from the rows above.
        /// </summary>
        private static void GetWeirdProcesses(ICollection<LyncOnlineQueueInfo> onlineQueues)
        {
            Process[] processes = Process.GetProcessesByName("ChimeQueueHost");

            foreach (Process process in processes)
            {
                if (!onlineQueues.Any(q => q.QueuePID == process.Id))
                {
                    onlineQueues.Add(new LyncOnlineQueueInfo
                    {
                        dispatcherName = "???",
                        DispatcherType = "???",
                        queueID = -1,
                        QueuePID = process.Id,
                        queueName = "???",
                        QueueUser = ProcessUtilities.GetProcessOwner(process.Id),
                        QueueMemoryUsage = (process.WorkingSet64 / 1024.0 / 1024.0),
                        status = true,
                        queueInfo = new QueueStatusInfo { queueID = -1, available = true }
                    });
                }
            }
        }

        private object StartQueue(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.BasicAdmin, p =>
            {
                Log.Debug("Start queue request from Control Panel received");
                // Reads the target queue id from the request through model binding.
                DeleteByIdModel queue = this.Bind<DeleteByIdModel>();
                Log.Debug("Setting queue as enabled: " + queue.id);
                // Marks the queue enabled first and then restarts it through BounceQueue.
                QueueData.Instance.SetEnabled(queue.id, true);
                Log.Debug("Going to bounce queue to restart");
                QueueController.BounceQueue(queue.id);
                Log.Debug("Start queue completed for queue " + queue.id);
                return this.SuccessResponse();
            }));
        }

        private object StopQueue(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.BasicAdmin, p =>
            {
                Log.Debug("Stop queue request received from control panel");
                DeleteByIdModel queue = this.Bind<DeleteByIdModel>();
                Log.Debug("Queue found in LyncClientQueues: queue " + queue.id);
                // Shuts the queue down first and then marks it disabled, the reverse of the start
                // order.
                QueueController.ShutdownQueue(queue.id);
                QueueData.Instance.SetEnabled(queue.id, false);
                Log.Debug("Stop queue completed for queue " + queue.id);
                return this.SuccessResponse();
            }));
        }

        private object CloseOldSessions(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.BasicAdmin, p =>
            {
                DateTime olderThan;
                int queueID;

                DateTime? dateFilter = NancyUtils.GetQueryParamUTCMaybe(Request, "dateFilter");
                // With no dateFilter the cutoff is 24 hours before now in UTC, for example 10:00
                // UTC the previous day for a request made at 10:00 UTC.
                olderThan = dateFilter ?? DateTime.UtcNow.AddDays(-1);

                // queueId falls back to -1 when it is missing from the query string.
                queueID = NancyUtils.GetQueryParam(Request, "queueId", -1);
                string message = AdminData.Instance.ClearOldSessions(queueID, olderThan);
                // Returns the message from ClearOldSessions with success set to true.
                return NancyUtils.JsonResponse(new {success = true, message = message});
            }));
        }
    }
}
