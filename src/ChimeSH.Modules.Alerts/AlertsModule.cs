/*
 * Serves the HTTP endpoints for alerts: sending (optionally with an outage), listing, fetching,
 * deleting, stopping, viewing and acknowledging alerts, plus queue member lookups and a CSV upload
 * that resolves recipients. The constructor calls RequiresMSOwinAuthentication before registering
 * any route, then maps each route to a handler. Handlers read route values or bind a model, then
 * run their work inside TryCatchJson2 or TryCatchView. The queue management handlers also pass
 * through MinRoleInQueueJson with the Manager role. Those that act on an existing alert first
 * compare the alert's stored queue id with the queue in the request and return NotAuthorizedJson
 * on a mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using System.IO;
using System.Threading.Tasks;
using Chime;

using Chime.Utils;
using ChimeSH.Model.Common;
using ChimeSH.Model.Alert;
using System.Web.UI.WebControls;
using Nancy.ViewEngines.Razor;
using DataLayer.DTOs.Alert;

using Chime.DirectoryServices;
using Chime.Enums;
using DataLayer.DTOs;
using DataLayer.DTOs.Outage;
using DataLayer.DTOs.Queue;

namespace ChimeSH.Modules.Alerts
{
    public class AlertsModule : NancyModule
    {
        /// <summary>
        /// Within this module it is used only to log a failed MarkViewed call.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public AlertsModule()
        {
            this.RequiresMSOwinAuthentication();

            Post["/Alerts/SendAlert"] = SendAlert;
            // Both routes share SendAlert. Without this segment parameters.outage has no value, so
            // the outage branch runs only when the segment is true.
            Post["/Alerts/SendAlert/{outage:bool}"] = SendAlert;
            Post["/Alerts/DeleteAlert"] = DeleteAlert;
            Post["/Alerts/DeleteAlerts"] = DeleteAlerts;
            Post["/Alerts/StopAlert/{AlertID}/{queue:int}"] = StopAlert;
            Get["/Alerts/GetQueueAgents/{queueID:int}"] = GetQueueAgentsForAlert;
            Get["/Alerts/GetQueueManagers/{queueID:int}"] = GetQueueManagersForAlert;
            Get["/Alert/{alertId:int}/{deliveryId:int}"] = EnhancedAlertView;
            Post["/Alert/{alertId:int}/{deliveryId:int}/{response:int}"] = AckAlert;
            Get["/Alerts/{queueId:int}"] = GetAlerts;
            Get["/Alerts/{queueId:int}/{alertId:int}"] = GetAlert;
            Post["/Alerts/UploadRecipients"] = UploadRecipients;
        }

        private object UploadRecipients(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, (object o) =>
            {
                // Only the first uploaded file is read; any further files are ignored.
                var file = Request.Files.FirstOrDefault();

                if (file == null)
                {
                    throw new InvalidOperationException("No file provided");
                }

                using (StreamReader csvFile = new StreamReader(file.Value))
                {
                    // Lines split on '\n' and trimmed, so CRLF files lose their '\r'. For example
                    // "sip:a@x\r\njdoe\r\n" gives ["sip:a@x", "jdoe"].
                    var list = csvFile.ReadToEnd().Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();

                    // Entries already in sip: form go straight into the result without any
                    // directory lookup.
                    var sips = list.Where(s => s.StartsWith("sip:")).ToList();


                    var rest = new Queue<string>(list.Where(s => !s.StartsWith("sip:")));

                    var warnings = new StringBuilder();

                    // Names are resolved in parallel and all write to the shared sips list and
                    // warnings builder, hence the locks. Resolved names are appended after the
                    // direct sip entries, in no fixed order.
                    Parallel.ForEach(rest, (name) =>
                    {
                        // The display name is tried only when the account name lookup returns
                        // null. An empty string does not trigger the fallback, but it is still
                        // treated as not found below.
                        var sip = ADHelper.Get().GetUserProperty(name, NameProperty.SamAccountName, NameProperty.SipUri)
                        ??
                        ADHelper.Get().GetUserProperty(name, NameProperty.DisplayName, NameProperty.SipUri);

                        if (!string.IsNullOrEmpty(sip))
                        {
                            lock (sips)
                            {
                                sips.Add(sip);
                            }
                            return;
                        }
                        else
                        {
                            lock (warnings)
                            {
                                warnings.AppendLine(name);
                            }
                            return;
                        }
                    });

                    // Stays empty when every name resolved. Otherwise the unresolved names follow
                    // a "<br/>" prefix, one per line.
                    string warning = string.Empty;

                    if (warnings.Length > 0)
                    {
                        warning = "Unable to find users: <br/>" + warnings.ToString();
                    }

                    return NancyUtils.JsonResponse(new { success = true, recipients = sips, warning = warning });
                }
            });
        }

        private object EnhancedAlertView(dynamic parameters)
        {
            int alertId = parameters.alertId;
            int deliveryId = parameters.deliveryId;

            return this.TryCatchView((object)parameters, o =>
            {
                AlertInstance alert = DataLayer.AlertData.Instance.GetAlertInstance(alertId, deliveryId);

                // A failed MarkViewed is logged and swallowed, so the alert page still renders.
                try
                {
                    DataLayer.AlertData.Instance.MarkViewed(alertId, deliveryId);
                }
                catch (Exception ex) { Log.Error($"Exception in {ex.TargetSite.Name}", ex); }

                // Gives the view non-null settings when none are stored.
                alert.Settings = alert.Settings ?? new EnhancedAlertSettings();

                return View["Views/Home/Alert", alert];
            });
        }

        private object AckAlert(dynamic parameters)
        {
            int alertId = parameters.alertId;
            int deliveryId = parameters.deliveryId;
            // The numeric route value is cast straight to AlertResponseOptions when stored.
            int response = parameters.response;

            return this.TryCatchJson((object)parameters, o =>
            {
                DataLayer.AlertData.Instance.AckResponse(alertId, deliveryId, (AlertResponseOptions)response);
                return HttpStatusCode.OK;
            });

        }

        private object SendAlert(dynamic parameters)
        {
            // Bound before the wrapper because QueueId is needed for the role check.
            var model = this.Bind<EnhancedAlertModel>();

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(model.QueueId, MaxRolePermissions.Manager, (o) =>
            {
                // FixUp runs before the checks. ExtractGroupRecipients is called before
                // ValidateRecipientCount, so the count check sees the recipient list after that
                // step. Any failed check throws and stops the send.
                model.FixUp();

                string username = NancyUtils.GetUsername(Context);
                string uri = DataLayer.ExpertData.Instance.GetExpertUri(username);

                model.ValidateExpiration();
                model.ValidateContent();
                model.ValidateDispatcherIsntRecipient();
                model.ExtractGroupRecipients();
                model.ValidateRecipientCount();

                // Checked after validation and before PostAlert, so nothing is stored for a queue
                // that is not running.
                if (!QueueController.IsQueueProcessRunning(model.QueueId))
                {
                    var queueName = DataLayer.QueueData.Instance.GetQueueName(model.QueueId);

                    throw new InvalidOperationException(string.Format("The {0} Queue is not currently running.  When the queue is not running it is not possible to send alerts.", queueName));
                }


                DataLayer.AlertData.Instance.PostAlert(model, uri);

                // The outage reuses the first content's title and body and is unplanned,
                // unscheduled and open-ended. It is created after the alert is posted, so a
                // failure here leaves the alert already sent.
                if (parameters.outage == true)
                {
                    var createOutageModel = new CreateOutageModel()
                    {
                        queueID = model.QueueId,
                        title = model.Contents[0].Title,
                        body = model.Contents[0].Body,
                        isPlanned = false,
                        isScheduled = false,
                        outageStart = null,
                        outageStop = null

                    };

                    DataLayer.OutageData.Instance.CreateOutage(createOutageModel, uri);
                }

                return this.SuccessResponse();
            }));
        }

        private object GetAlert(dynamic parameters)
        {
            int queueId = parameters.queueId;
            int alertId = parameters.alertId;

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.Manager, (o) =>
            {
                // Stops a manager of one queue from reading an alert that belongs to another
                // queue.
                if (DataLayer.AlertData.Instance.GetAlertQueueId(alertId) != queueId)
                    return this.NotAuthorizedJson();
                DataLayer.DTOs.Alert.AlertListRecord alert = DataLayer.AlertData.Instance.GetAlert(alertId);
                alert.GetTimeToDelivers();

                return NancyUtils.JsonResponse(alert);
            }));
        }

        private object GetAlerts(dynamic parameters)
        {
            int queueId = parameters.queueId;
            // Page and pageSize default to -1 when absent and are passed to GetAlerts unchanged.
            int page = NancyUtils.GetQueryParam(Request, "page", -1);
            int numResults = NancyUtils.GetQueryParam(Request, "pageSize", -1);

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.Manager, (o) =>
            {
                return NancyUtils.JsonResponse(DataLayer.AlertData.Instance.GetAlerts(queueId, page, numResults));
            }));
        }

        private object DeleteAlert(dynamic parameters)
        {
            DeleteByIdQueueModel model = this.Bind<DeleteByIdQueueModel>();

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(model.queueId, MaxRolePermissions.Manager, (o) =>
            {
                if (DataLayer.AlertData.Instance.GetAlertQueueId(model.id) != model.queueId)
                    return this.NotAuthorizedJson();
                DataLayer.AlertData.Instance.DeleteAlert(model.id);
                return this.SuccessResponse();
            }));
        }

        private object DeleteAlerts(dynamic parameters)
        {
            DeleteAlertListModel model = this.Bind<DeleteAlertListModel>();

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(model.queueid, MaxRolePermissions.Manager, (o) =>
            {
                List<int> alertIds = model.alerts.Select(a => a.id).ToList();
                // One queue lookup per id. If any single alert belongs to another queue, the whole
                // batch is rejected before anything is deleted. An empty list passes the check.
                if (alertIds.Any(id => DataLayer.AlertData.Instance.GetAlertQueueId(id) != model.queueid))
                    return this.NotAuthorizedJson();
                DataLayer.AlertData.Instance.DeleteAlerts(alertIds);
                return this.SuccessResponse();
            }));
        }

        private object StopAlert(dynamic parameters)
        {
            int queue = (int)parameters.queue;

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queue, MaxRolePermissions.Manager, (o) =>
            {
                // AlertID has no route constraint. It is cast to int for this check but passed to
                // StopAlert as the raw dynamic value.
                if (DataLayer.AlertData.Instance.GetAlertQueueId((int)parameters.AlertID) != queue)
                    return this.NotAuthorizedJson();
                DataLayer.AlertData.Instance.StopAlert(parameters.AlertID);

                return this.SuccessResponse();
            }));
        }

        private object GetQueueAgentsForAlert(dynamic parameters)
        {
            // Unlike the alert handlers, this lookup does not go through MinRoleInQueueJson.
            return this.TryCatchJson2((object)parameters, p =>
            {
                // Keeps non-managers and returns each one's uri with "first last" as the display
                // name.
                return NancyUtils.JsonResponse(((List<QueueSettingsExpert>)DataLayer.QueueData.Instance.GetExpertsInQueue(parameters.queueID)).Where(m => !m.isManager).Select(a => new { uri = a.uri, named = string.Format("{0} {1}", a.firstName, a.lastName) }).ToList());
            });
        }
        private object GetQueueManagersForAlert(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, p =>
            {
                // Same projection as the agents lookup, keeping only experts flagged as managers.
                return NancyUtils.JsonResponse(((List<QueueSettingsExpert>)DataLayer.QueueData.Instance.GetExpertsInQueue(parameters.queueID)).Where(m => m.isManager == true).Select(a => new { uri = a.uri, named = string.Format("{0} {1}", a.firstName, a.lastName) }).ToList());
            });
        }
    }
}
