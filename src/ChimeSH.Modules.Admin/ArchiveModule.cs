/*
 * Serves the admin archive screen: it lists archived queues, experts and dispatchers, restores
 * them, and permanently deletes experts and dispatchers. Each JSON endpoint passes its body to
 * MinRoleJson at the BasicAdmin level, inside TryCatchJson2, and that body calls one
 * AdminData.Instance method. After a restore, the code refreshes in-memory state that depends on
 * the restored item: the ACL cache for queues, and the local and IPC-notified expert pools for
 * experts.
 */
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using Chime.Utils;
using ChimeSH.Model.Common;
using DataLayer;
using InstantUtils;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Chime.Enums;
using Nancy.Responses;
using Nancy.Security;
using Nancy.ViewEngines;

namespace ChimeSH.Modules.Admin
{
    public class ArchiveModule : NancyModule
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public ArchiveModule()
        {
            this.RequiresMSOwinAuthentication();
            Get["/Admin/AdminArchived"] = AdminArchived;
            Get["/Admin/GetArchivedQueues"] = GetArchivedQueues;
            Get["/Admin/GetArchivedExperts"] = GetArchivedExperts;
            Get["/Admin/GetArchivedDispatchers"] = GetArchivedDispatchers;
            Post["/Admin/RestoreQueue"] = RestoreQueue;
            Post["/Admin/RestoreExpert"] = RestoreExpert;
            Post["/Admin/RestoreDispatcher"] = RestoreDispatcher;
            // The :int constraint makes Nancy match only integer segments, so the id read from
            // parameters converts cleanly to int.
            Delete["/Admin/Archive/Expert/{expertId:int}"] = HardDeleteExpert;
            Delete["/Admin/Archive/Dispatcher/{channelId:int}"] = HardDeleteDispatcher;
        }

        private object HardDeleteExpert(dynamic parameters)
        {
            int expertId = parameters.expertId;

            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.BasicAdmin, o =>
            {
                try
                {
                    AdminData.Instance.HardDeleteExpert(expertId);
                    return this.SuccessResponse();
                }
                catch (SqlException exception)
                {
                    // Database errors are caught here and turned into a 500 failure response
                    // carrying the SQL message. Any other exception leaves the lambda and reaches
                    // TryCatchJson2.
                    Log.Error(exception.Message);
                    return this.FailureResponse("Unable to delete expert", exception.Message).WithStatusCode(HttpStatusCode.InternalServerError);
                }
            }));
        }

        private object HardDeleteDispatcher(dynamic parameters)
        {
            int channelId = parameters.channelId;

            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.BasicAdmin, o =>
            {
                // Unlike the expert delete, this body has no SqlException handling, so any
                // database error goes straight to TryCatchJson2.
                AdminData.Instance.HardDeleteDispatcher(channelId);
                return this.SuccessResponse();
            }));
        }

        private object AdminArchived(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            // The ~/ path is app-relative and the #! fragment is a client-side route, so the
            // browser app renders the archived view rather than this module.
            return Response.AsRedirect("~/#!/admin/archived");
        }

        private object GetArchivedQueues(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.BasicAdmin, p =>
            {
                return NancyUtils.JsonResponse(AdminData.Instance.GetArchivedQueues());
            }));
        }

        private object GetArchivedExperts(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.BasicAdmin, p =>
            {
                return NancyUtils.JsonResponse(AdminData.Instance.GetArchivedExperts());
            }));
        }

        private object GetArchivedDispatchers(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.BasicAdmin, p =>
            {
                return NancyUtils.JsonResponse(AdminData.Instance.GetArchivedDispatchers());
            }));
        }

        private object RestoreQueue(dynamic parameters)
        {
            // BindModel supplies the request body as a DeleteByIdModel, and its id names the queue
            // to restore.
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.BasicAdmin, this.BindModel<DeleteByIdModel>(delegate (DeleteByIdModel model, dynamic p) 
            {
                AdminData.Instance.UnArchiveQueue(model.id);
                // The ACL cache is cleared after the restore so that later access checks are not
                // answered from data read while the queue was archived.
                ChimeRoleProvider.ClearAclCache();
                return this.SuccessResponse();
            })));
        }

        private object RestoreExpert(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.BasicAdmin, this.BindModel<DeleteByIdModel>(delegate(DeleteByIdModel model, dynamic p)
            {
                AdminData.Instance.UnArchiveExpert(model.id);
                // The local expert pool is rebuilt first, then IpcPipes is told to update expert
                // pools, so this process and those reached over IPC both pick up the restored
                // expert.
                QueueBot.Core.ExpertPool.Instance.UpdatePool();
                IpcPipes.Instance.UpdateExpertPools();
                return this.SuccessResponse();
            })));
        }

        private object RestoreDispatcher(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.BasicAdmin, this.BindModel<DeleteByIdModel>(delegate(DeleteByIdModel model, dynamic p)
            {
                // A dispatcher restore is followed by no cache or pool refresh; only the data
                // layer is updated.
                AdminData.Instance.UnArchiveDispatcher(model.id);
                return this.SuccessResponse();
            })));
        }
    }
}
