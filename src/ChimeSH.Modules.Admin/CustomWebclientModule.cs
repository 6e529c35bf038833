/*
 * Serves the admin page and JSON endpoints for managing web chat clients, plus a preview page that
 * renders the chat view for a chosen client. Each JSON handler is composed the same way. The inner
 * lambda makes the AdminData call, MinRoleJson gates it on MaxRolePermissions.Admin, and
 * TryCatchJson2 wraps the whole chain. Handlers that take a body bind it with BindModel first,
 * while ids come from the dynamic route parameters the lambdas capture.
 */
using System.Linq;
using System.Net;
using Chime.DirectoryServices;
using Chime.Settings;
using ChimeSH.Model.Common;
using DataLayer;
using DataLayer.DTOs;
using ChimeSH.Model;
using Nancy;
using Nancy.Security;
using HttpStatusCode = Nancy.HttpStatusCode;
using Microsoft.Bot.Schema;
using Chime.Enums;

namespace ChimeSH.Modules.Admin
{
    public class CustomWebclientModule : NancyModule
    {
        public CustomWebclientModule()
        {
            // Routes are keyed by HTTP verb, and the {…:int} constraints mean only integer path
            // segments match, so the id routes never receive a non-numeric id.
            Get["/Admin/CustomFormBuilder"] = CustomFormBuilder;
            Get["/Admin/PreviewWebClient/{webClientID:int}"] = PreviewWebClient;
            Get["/Admin/GetWebClients"] = GetWebClients;
            Get["/Admin/GetWebClient/{id:int}"] = GetWebClient;
            Post["/Admin/CreateWebClient"] = CreateWebClient;
            Post["/Admin/UpdateWebClient"] = UpdateWebClient;
            Post["/Admin/DeleteCustomWebClient/{webClientID:int}"] = DeleteWebClient;
        }

        private object CustomFormBuilder(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            // The form builder page is gated by authentication and the Admin role, and its view
            // gets a plain ModelBase built from the current request context.
            return this.TryCatchView((object)parameters, this.MinRoleView(MaxRolePermissions.Admin, p => View["Views/Admin/_formBuilder", new ModelBase(Context)]));
        }

        private object GetWebClients(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters,
                this.MinRoleJson(MaxRolePermissions.Admin, p => NancyUtils.JsonResponse(AdminData.Instance.GetWebClientModels())));
        }

        private object GetWebClient(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters,
                this.MinRoleJson(MaxRolePermissions.Admin,
                    this.BindModel<DeleteByIdModel>((model, o) => NancyUtils.JsonResponse(AdminData.Instance.GetWebClientModel(parameters.id)))));
        }

        private object CreateWebClient(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters,
                this.MinRoleJson(MaxRolePermissions.Admin,
                    this.BindModel<CreateWebClientModel>((model, o) =>
                    {
                        AdminData.Instance.CreateWebClientModel(model);
                        return this.SuccessResponse();
                    })));
        }

        private object UpdateWebClient(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters,
                this.MinRoleJson(MaxRolePermissions.Admin,
                    this.BindModel<WebClientModel>((model, o) =>
                    {
                        AdminData.Instance.UpdateWebClientModel(model);
                        return this.SuccessResponse();
                    })));
        }

        private object DeleteWebClient(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters,
                this.MinRoleJson(MaxRolePermissions.Admin,
                    _ =>
                    {
                        // The client to remove comes from the webClientID route segment, and no
                        // body is bound, so the lambda ignores its argument.
                        AdminData.Instance.DeleteWebClientModel(parameters.webClientID);
                        return this.SuccessResponse();
                    }));
        }

        private object PreviewWebClient(dynamic parameters)
        {
            return this.TryCatchView((object)parameters, v => {
                // The id falls back to client 1 when the route value is null, so a request to
                // /Admin/PreviewWebClient/7 loads client 7 below.
                var id = parameters.webClientID ?? 1;

                var webChatModel = new WebchatModel(Context);

                // These fields make the view look like a live chat: no real queue (-1), ad hoc
                // routing, no outages and an online queue, with IsPreview set so the view can tell
                // it apart.
                webChatModel.QueueID = -1;
                webChatModel.IsEmailAvailable = true;
                // The best-match tags are the Text of every skill that BestMatchData returns,
                // collected into a list.
                webChatModel.BestMatchTags = BestMatchData.Instance.GetAllSkills().Select(s => s.Text).ToList();
                webChatModel.RouteMethod = RouteMethods.AdHoc;
                webChatModel.ClientModel = AdminData.Instance.GetWebClientModel(id);
                webChatModel.Outages = new System.Collections.Generic.List<QueueOutage>();
                webChatModel.IsQueueOnline = true;
                webChatModel.IsPreview = true;
                webChatModel.ShowQnA = true;

                return this.View["Views/WebClient/WebChat", webChatModel];
            });
        }
    }
}
