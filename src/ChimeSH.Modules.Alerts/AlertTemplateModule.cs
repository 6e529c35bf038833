/*
 * Provides HTTP endpoints that save, list, fetch and delete alert templates for a queue. Each
 * handler reads the queue number from the route. It passes its work as a callback to
 * MinRoleInQueueJson at the Responder level, and passes that result to TryCatchJson2, so the work
 * runs only inside those wrappers. Storage goes through the shared AlertData.Instance.
 */
#region

using System;
using System.Linq;
using Nancy;
using Nancy.Security;
using DataLayer;
using Chime.Enums;
using DataLayer.DTOs.Alert;

#endregion

namespace ChimeSH.Modules.Alerts
{
    public class AlertTemplateModule : NancyModule
    {
        public AlertTemplateModule()
        {
            // Authentication is required for the whole module, ahead of the per-queue role checks
            // inside each handler.
            this.RequiresMSOwinAuthentication();
            Post["/Alerts/SaveTemplate/{queue:int}"] = SaveAlertTemplate;
            Get["/Alerts/Template/{queue:int}/{templateid:int}"] = GetTemplate;
            Get["/Alerts/Templates/{queue:int}"] = GetAlertTemplates;
            Delete["/Alerts/Template/{queue:int}/{templateid:int}"] = DeleteAlertTemplate;
        }

        private object SaveAlertTemplate(dynamic parameters)
        {
            var queue = (int)parameters.queue;

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queue,
                MaxRolePermissions.Responder,
                this.BindModel<EnhancedAlertModel>((model, o) =>
                {
                    /* Generate Recipients String */
                    var recipients = "";
                    // FixUp runs before Recipients is read, so the recipient string is built from
                    // the model as it is after that call.
                    model.FixUp();
                    // A semicolon follows each recipient value, so values a and b give "a;b;", and
                    // an empty list leaves the string empty.
                    model.Recipients.ForEach(ar => { recipients += ar.Value + ";"; });

                    // The id that SaveTemplate returns is sent back to the caller as alertid.
                    var alertId = AlertData.Instance.SaveTemplate(queue, model.Contents, model.IsHighPriority, recipients, model.Settings);
                    return NancyUtils.JsonResponse(new
                    {
                        success = true,
                        alertid = alertId
                    });
                })));
        }

        private object GetAlertTemplates(dynamic parameters)
        {
            var queue = (int)parameters.queue;
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queue,
                MaxRolePermissions.Responder, new Func<dynamic, object>(p =>
            {
                // Each template's settings field is only true or false, showing whether it has
                // settings; the settings themselves are not sent.
                return NancyUtils.JsonResponse(new
                {
                    templates = AlertData.Instance.GetAlertTemplates(queue)
                        .Select(t => new
                        {
                            title = t.Title,
                            alertid = t.AlertID,
                            contents = t.Body,
                            settings = t.Settings != null
                        }).ToList()
                });
            })));
        }

        private object GetTemplate(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson((int)parameters.queue,
                MaxRolePermissions.Responder, new Func<dynamic, object>(o =>
            {
                var templateId = parameters.templateid;
                AlertTemplateData template = AlertData.Instance.GetAlertTemplate(templateId);
                // The model is built from the route's queue and the stored template, and the whole
                // model is serialized as the response.
                var model = new EnhancedAlertModel(parameters.queue, template);

                return NancyUtils.JsonResponse(model);
            })));
        }

        private object DeleteAlertTemplate(dynamic parameters)
        {
            var queue = (int)parameters.queue;
            var templateId = (int)parameters.templateid;

            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queue,
                MaxRolePermissions.Responder, new Func<dynamic, object>(o =>
                {
                    // Only the template id is used to delete; the queue serves only for the role
                    // check.
                    AlertData.Instance.DeleteAlertTemplate(templateId);
                    return this.SuccessResponse();
                })));
        }
    }
}
