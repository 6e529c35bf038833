/*
 * Serves the dashboard routes that create, resolve and delete a queue's outages, and the routes
 * that list, fetch and show outages as JSON or as views. All data goes through the OutageData
 * singleton. The create, resolve and delete handlers each compare the caller's highest role in the
 * affected queue with QUEUE_ADMIN. The JSON handlers in the first group run inside TryCatchJson2.
 * The later handlers catch exceptions themselves: view routes then render the shared error view,
 * and JSON routes return an ErrorResult holding the exception message.
 */
using System;
using System.Linq;
using System.Reflection;
using ChimeSH.Model;
using InstantUtils;
using log4net;
using Nancy.ModelBinding;
using Nancy.Security;
using DataLayer;
using Chime.Enums;
using DataLayer.DTOs.Outage;
using ChimeSH.Model.Common;
using ChimeSH.Model.Outages;
using Newtonsoft.Json.Linq;

namespace ChimeSH.Modules
{
    public class OutageModule : Nancy.NancyModule
    {

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public OutageModule()
        {
            this.RequiresMSOwinAuthentication();
            Post["/Dashboard/CreateOutage"] = CreateOutage;
            Post["/Dashboard/MarkOutageResolved"] = MarkOutageResolved;
            Delete["/Dashboard/DeleteOutage/{outageID:int}"] = DeleteOutage;
            Post["/Dashboard/Outages/DeleteOutages"] = DeleteOutages;
            // The :int constraints make these routes match only numeric segments, so the handlers
            // receive integer ids.
            Get["/Outages/Queue/{queue:int}"] = GetOutages;
            Get["/Outages/QueueOutageView/{QueueID:int}"] = GetQueueOutageView;
            Get["/Outages/ViewOutage/{ID:int}"] = GetOutageView;
            Get["/Outages/GetOutage/{ID:int}"] = GetOutage;
            Get["/Outages/ActiveQueueOutages/{QueueID:int}"] = GetActiveQueueOutages;
        }

        private object GetOutages(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters, delegate (dynamic p)
            {
                // A queue of -1 asks for the outages of every queue. Beyond authentication, this
                // handler checks no role.
                var outages = parameters.queue == -1 ? OutageData.Instance.GetAllOutages() : OutageData.Instance.GetOutagesForQueue(parameters.queue);
                return NancyUtils.JsonResponse(outages);
            });
        }


        private object CreateOutage(dynamic parameters)
        {
            // The model is bound before the role check because the queue whose role is checked
            // comes from the request body.
            var model = this.Bind<CreateOutageModel>();
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(model.queueID, MaxRolePermissions.QUEUE_ADMIN, delegate (dynamic o)
            {
                string expertUri = ExpertData.Instance.GetExpertUri(NancyUtils.GetUsername(Context));
                // Empty or missing titles and bodies are refused with status 406 before anything
                // is stored. A scheduled outage also needs both start and stop values before FixUp
                // runs.
                if (string.IsNullOrEmpty(model.title))
                    return this.FailureResponse("Outage title cannot be empty").WithStatusCode(Nancy.HttpStatusCode.NotAcceptable);
                if (string.IsNullOrEmpty(model.body))
                    return this.FailureResponse("Outage body cannot be empty").WithStatusCode(Nancy.HttpStatusCode.NotAcceptable);
                if (model.isScheduled)
                {
                    if(model.outageStart == null || model.outageStop == null)
                        return this.FailureResponse("A scheduled outage must have start and stop values").WithStatusCode(Nancy.HttpStatusCode.NotAcceptable);
                    model.FixUp();
                }
                OutageData.Instance.CreateOutage(model, expertUri);
                return this.SuccessResponse();
            }));
        }


        private object MarkOutageResolved(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.BindModel<MarkOutageModel>(delegate (MarkOutageModel model, dynamic o)
            {
                // The role is checked in the queue that the request body names.
                if (ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(Context), model.queueID) < MaxRolePermissions.QUEUE_ADMIN)
                    return this.NotAuthorizedJson();
                OutageData.Instance.MarkResolved(model);
                return this.SuccessResponse();
            }));
        }


        private object DeleteOutage(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, delegate (dynamic p)
            {
                // The outage is read first so the role is checked in the outage's own queue. If no
                // outage has the id, the check is skipped and DeleteOutage is still called with
                // it.
                var outage = OutageData.Instance.GetOutage(parameters.outageID);
                if (outage != null && ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(Context), outage.QueueID) < MaxRolePermissions.QUEUE_ADMIN)
                    return this.NotAuthorizedJson();
                OutageData.Instance.DeleteOutage(parameters.outageID);
                return this.SuccessResponse();
            });
        }


        private object DeleteOutages(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.BindModel<DeleteOutageListModel>(delegate (DeleteOutageListModel model, dynamic o)
            {
                // Two checks must both pass: a role in the queue the body names, and the same role
                // in the queue of every listed outage that exists. One failing outage refuses the
                // whole request before any deletion. Each id costs one lookup plus a role query.
                if (ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(Context), model.queueid) < MaxRolePermissions.QUEUE_ADMIN)
                    return this.NotAuthorizedJson();
                var outageIDs = model.outages.Select(co => co.id).ToList();
                if (outageIDs.Select(id => OutageData.Instance.GetOutage(id)).Any(outage => outage != null && ChimeRoleProvider.GetMaximumRoleForUserInQueue(NancyUtils.GetUsername(Context), outage.QueueID) < MaxRolePermissions.QUEUE_ADMIN))
                    return this.NotAuthorizedJson();
                OutageData.Instance.DeleteOutages(outageIDs);
                return this.SuccessResponse();
            }));
        }


        private object GetQueueOutageView(dynamic parameters)
        {
            try
            {
                var model = new OutageCustomerViewModel(parameters.QueueID, Context);
                return View["Views/External/_QueueOutage", model];
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return View["Views/Shared/Error", new ErrorModel("This view is unavailable", Context)];
            }
        }


        private object GetOutageView(dynamic parameters)
        {
            try
            {
                // The view model loads the outage; a missing one makes the next line throw, and
                // the catch below renders the error view.
                OutageViewModel model = new OutageViewModel(parameters.ID, Context);
                model.QueueID = model.Outage.QueueID;
                model.QueueName = model.Outage.QueueName;
                return View["Views/External/_Outage", model];
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return View["Views/Shared/Error", new ErrorModel("This view is unavailable", Context)];
            }
        }


        private object GetOutage(dynamic parameters)
        {
            try
            {
                var outage = OutageData.Instance.GetOutage(parameters.ID);
                return NancyUtils.JsonResponse(outage);
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return NancyUtils.JsonResponse(new ErrorResult<string>(e.Message));
            }
        }


        /// <summary>
        /// Static because the handler uses no module state, only the shared OutageData and Log.
        /// </summary>
        private static object GetActiveQueueOutages(dynamic parameters)
        {
            try
            {
                var outages = OutageData.Instance.GetActiveOutagesInQueue(parameters.QueueID);
                return NancyUtils.JsonResponse(outages);
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return NancyUtils.JsonResponse(new ErrorResult<string>(e.Message));
            }
        }
    }
}
