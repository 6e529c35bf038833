/*
 * Exposes admin routes to list, read, create, update, validate and archive dispatchers, plus a
 * redirect into the single-page admin UI. Authentication is required once in the constructor, and
 * each JSON handler is built the same way. BindModel turns the request body into a model, the
 * lambda calls AdminData, MinRoleJson gates it on MaxRolePermissions.Admin, and TryCatchJson2
 * wraps everything. Update and validate share a password rule: a placeholder password from the
 * edit UI is swapped for the stored one, looked up by the model's sip, before the model is used.
 */
using System.Net;
using Chime.Enums;
using Chime.Settings;
using ChimeSH.Model;
using ChimeSH.Model.Admin;
using DataLayer;
using DataLayer.DTOs;
using Nancy;
using Nancy.Responses;
using Nancy.Security;
using HttpStatusCode = Nancy.HttpStatusCode;

namespace ChimeSH.Modules.Admin
{
    public class DispatcherModule : NancyModule
    {
        public DispatcherModule()
        {
            // This runs before any route is registered, so the requirement is set for the module
            // as a whole rather than inside each handler.
            this.RequiresMSOwinAuthentication();
            Get["/Admin/AdminDispatch"] = AdminDispatch;
            Get["/Admin/DispatcherSettings"] = GetDispatcherSettings;
            Get["/Admin/Dispatchers"] = GetDispatchers;
            Get["/Admin/Dispatcher/{dispatcherid:int}"] = GetDispatcher;
            Post["/Admin/Dispatcher"] = UpdateDispatcher;
            Post["/Admin/Dispatcher/new"] = CreateDispatcher;
            Delete["/Admin/Dispatcher/{dispatcherid:int}"] = DeleteDispatcher;
            Post["/Admin/Dispatcher/Validate"] = ValidateDispatcher;
        }

        private object AdminDispatch(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            // This sends a 303 See Other to the hash-bang dispatchers route, so the client-side
            // admin UI takes over from there.
            return Response.AsRedirect("~/#!/admin/dispatchers", RedirectResponse.RedirectType.SeeOther);
        }

        private object GetDispatchers(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, 
                this.MinRoleJson(MaxRolePermissions.Admin, p => NancyUtils.JsonResponse(AdminData.Instance.GetDispatchers())));
        }

        private object GetDispatcher(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, 
                this.MinRoleJson(MaxRolePermissions.Admin, 
                    p => NancyUtils.JsonResponse(AdminData.Instance.GetDispatcher(parameters.dispatcherid))));
        }

        private object GetDispatcherSettings(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, 
                this.MinRoleJson(MaxRolePermissions.Admin, p => NancyUtils.JsonResponse(new { userMax = 6, pass = string.Empty })));
        }

        private object ValidateDispatcher(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, 
                this.MinRoleJson(MaxRolePermissions.Admin, this.BindModel<ValidateDispatcherModel>((model, o) =>
                {
                    // The edit ui will send back a fake string if the user didn't change the password.
                    if (Constants.IsFakePass(model.password))
                    {
                        // The stored password is found by sip, so the password validated is that
                        // of the dispatcher with the posted sip.
                        model.password = AdminData.Instance.GetDispatcherPassword(model.sip);
                    }

                    // Validate returns a task, and .Result blocks until it finishes. Only the
                    // exact string "Success" counts as valid. Any other text becomes the failure
                    // message, and the response is changed to 400 Bad Request.
                    string validationResult = model.Validate().Result;
                    var valid = validationResult.Equals("Success");
                    var response = this.SuccessFailResponse(valid, validationResult, null);
                    if (!valid)
                    {
                        response = response.WithStatusCode(HttpStatusCode.BadRequest);
                    }
                    return response;
                })));
        }

        private object UpdateDispatcher(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, 
                this.MinRoleJson(MaxRolePermissions.Admin, this.BindModel<UpdateDispatcherModel>((model, o) =>
                {
                    // Fixup runs before the placeholder check, so the sip used for the password
                    // lookup is the one Fixup leaves on the model.
                    model.Fixup();

                    // The edit ui will send back a fake string if the user didn't change the password.
                    if (Constants.IsFakePass(model.password))
                    {
                        model.password = AdminData.Instance.GetDispatcherPassword(model.sip);
                    }

                    AdminData.Instance.UpdateDispatcher(model);
                    return this.SuccessResponse();
                })));
        }

        private object CreateDispatcher(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, 
                this.MinRoleJson(MaxRolePermissions.Admin, this.BindModel<CreateDispatcherModel>((model, o) =>
                {
                    // Create normalizes the model the same way update does but makes no
                    // placeholder swap, so the posted password reaches CreateDispatcher as sent.
                    model.Fixup();
                    AdminData.Instance.CreateDispatcher(model);
                    return this.SuccessResponse();
                })));
        }

        private object DeleteDispatcher(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, 
                this.MinRoleJson(MaxRolePermissions.Admin, o =>
                {
                    // The DELETE route archives the dispatcher instead of deleting it, using the
                    // dispatcherid route segment, and the lambda's argument goes unused.
                    AdminData.Instance.ArchiveDispatcher(parameters.dispatcherid);
                    return this.SuccessResponse();
                }));
        }
    }
}
