/*
 * Serves the BestMatch tag endpoints, which let clients list skill tags, assign tags to experts,
 * remove them, and create, re-icon or delete tags. The constructor applies OWIN authentication to
 * the module and maps each route to a handler. Handlers that change an expert's tags go through
 * BestMatchData, then rebuild ExpertPool and push the change over IpcPipes. Experts can be named
 * by GUID or by integer id. Most handlers catch exceptions, log them and return the message as
 * JSON. Create and delete need an admin; tag assignment and icon changes need at least Manager.
 */
using Chime.Enums;
using ChimeSH.Model.BestMatch;
using DataLayer;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using QueueBot.Core;
using System;
using System.Reflection;

namespace ChimeSH.Modules
{
    public class BestMatchModule : NancyModule
    {
        public BestMatchModule() : base()
        {
            // Any functions in this module require the user to be logged in. If they aren't anonymous users will be redirected to our login page
            this.RequiresMSOwinAuthentication();

            // The GET routes only read data and have no role check beyond authentication.
            Get["/BestMatch/GetAllTags"] = GetAllTags;
            Get["/BestMatch/GetUserTags"] = GetUserTags;

            // The {expertId} segment may hold a GUID or an integer id; GetExpertIdFromParameters
            // resolves either form.
            Post["/BestMatch/SetTag/{expertId}"] = SetTag;
            Post["/BestMatch/SetTags/{expertId}"] = SetAgentTags;
            Post["/BestMatch/RemoveTag/{expertId}"] = RemoveTag;
            Post["/BestMatch/CreateTag"] = CreateTag;
            Post["/BestMatch/SetIcon"] = SetIcon;
            Post["/BestMatch/DeleteTag"] = DeleteTag;
        }

        private static object GetAllTags(object parameters)
        {
            try
            {
                /// Gets all possible tags that could be assigned to an agent for bestmatch use
                return NancyUtils.JsonResponse(BestMatchData.Instance.GetAllSkills());
            }
            catch (Exception e)
            {
                // TargetSite is the method that threw, which may be a data-layer call rather than
                // this handler.
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return NancyUtils.JsonResponse(e.Message);
            }
        }

        private object GetUserTags(object parameters)
        {
            try
            {
                /// Gets a list of tags that is assigned to a user
                int expertId;
                Guid expertGuid;
                // A GUID in expertID is looked up as an expert; any other value is read as an
                // integer, with -1 as the default passed in.
                if (Guid.TryParse(Request.Query["expertID"], out expertGuid))
                {
                    expertId = ExpertData.Instance.GetExpertIdFromGuid(expertGuid);
                }
                else
                {
                    expertId = NancyUtils.GetQueryParam(Request, "expertID", -1);
                }

                // A negative id returns an empty list without querying, so a request with no
                // expertID yields [].
                return NancyUtils.JsonResponse(expertId < 0 ? new System.Collections.Generic.List<DataLayer.DTOs.SkillTag>() : BestMatchData.Instance.GetSkillTagsForUser(expertId));
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return NancyUtils.JsonResponse(e.Message);
            }
        }

        private object SetTag(dynamic parameters)
        {
            try
            {
                /// Assigns a single tag to a user
                var denied = ManagerRoleDenied((object)parameters);
                if (denied != null)
                {
                    return denied;
                }
                var model = this.Bind<BestMatchTagModel>();
                var expertId = GetExpertIdFromParameters(parameters);

                // False means the tag was already applied, so the pool refresh is skipped and the
                // reply still reports success.
                if (BestMatchData.Instance.TryAddTagToUser(expertId, model.tagID))
                {
                    // The local pool is rebuilt first, then other processes are told to refresh
                    // theirs.
                    ExpertPool.Instance.UpdatePool();
                    IpcPipes.Instance.UpdateExpertPools();

                    return NancyUtils.JsonResponse("Success");
                }
                else
                {
                    return NancyUtils.JsonResponse(new { success = true, message = "This tag is already applied" });
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return NancyUtils.JsonResponse(e.Message);
            }

        }

        /// <summary>
        /// The inner handler returns null, so a null result means the Manager check passed; any
        /// other value is the denial response to send back.
        /// </summary>
        private object ManagerRoleDenied(object parameters)
        {
            return this.MinRoleJson(MaxRolePermissions.Manager, o => null)(parameters);
        }

        private static int GetExpertIdFromParameters(dynamic parameters)
        {
            int expertId;
            Guid expertGuid;
            if (Guid.TryParse(parameters.expertId, out expertGuid))
            {
                expertId = ExpertData.Instance.GetExpertIdFromGuid(expertGuid);
            }
            else
            {
                // A non-GUID value is used directly as the integer id; its existence is not
                // checked here.
                expertId = parameters.expertId;
            }

            return expertId;
        }

        private object SetAgentTags(dynamic parameters)
        {
            // The role check wraps the body, so binding and tag changes only run for Manager or
            // above.
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Manager, o =>
            {
                var expertId = GetExpertIdFromParameters(parameters);

                var model = this.Bind<BestMatchTagsModel>();

                int applied = 0;
                int skipped = 0;
                // Each id is counted once per occurrence: for tagIDs [3,5,3] with neither applied
                // yet, the result is applied 2, skipped 1.
                foreach (var id in model.tagIDs)
                {
                    if (BestMatchData.Instance.TryAddTagToUser(expertId, id))
                        applied++;
                    else
                        skipped++;
                }

                // The pools are refreshed once after the loop, even when every tag was skipped.
                ExpertPool.Instance.UpdatePool();
                IpcPipes.Instance.UpdateExpertPools();

                return NancyUtils.JsonResponse(new { success = true, data = new { applied = applied, skipped = skipped } });
            }));
        }

        private object RemoveTag(dynamic parameters)
        {
            /// Removes a single tag from an agent
            try
            {
                var denied = ManagerRoleDenied((object)parameters);
                if (denied != null)
                {
                    return denied;
                }
                var model = this.Bind<BestMatchTagModel>();
                var expertId = GetExpertIdFromParameters(parameters);

                // Unlike SetTag, the removal result isn't checked, so the pools are always
                // refreshed.
                BestMatchData.Instance.RemoveTagFromUser(expertId, model.tagID);

                ExpertPool.Instance.UpdatePool();
                IpcPipes.Instance.UpdateExpertPools();

                return NancyUtils.JsonResponse("Success");
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return NancyUtils.JsonResponse(e.Message);
            }

        }
        private object CreateTag(object parameters)
        {
            // The admin check runs before the try block and answers with a redirect to the JSON
            // not-authorized route.
            if (!ChimeRoleProvider.IsUserAdmin(NancyUtils.GetUsername(Context)))
            {
                return Response.AsRedirect("~/Home/NotAuthorizedJson");
            }
            try
            {
                /// This method create a single tag
                var model = this.Bind<CreateTagModel>();

                // A null text counts as empty; 50 characters pass, while 51 throw and the catch
                // below returns the message.
                if ((model.text ?? string.Empty).Length > 50)
                {
                    throw new Exception("Max tag length is 50 characters");
                }
                var result = BestMatchData.Instance.CreateTag(model.text, model.icon);
                // Only the first element of CreateTag's result is returned as the new tag.
                return NancyUtils.JsonResponse((new { success = true, data = result[0] }));

            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return NancyUtils.JsonResponse(e.Message);
            }

        }

        private object SetIcon(object parameters)
        {
            // BindModel binds the request to UpdateTagModel before the lambda runs; the pools are
            // not refreshed here.
            return this.TryCatchJson2(parameters, this.MinRoleJson(MaxRolePermissions.Manager, this.BindModel<UpdateTagModel>((model, o) =>
            {
                BestMatchData.Instance.SetIcon(model.TagID, model.Icon);
                return this.SuccessResponse();
            })));
        }

        private object DeleteTag(object parameters)
        {
            if (!ChimeRoleProvider.IsUserAdmin(NancyUtils.GetUsername(Context)))
            {
                return Response.AsRedirect("~/Home/NotAuthorizedJson");
            }
            try
            {
                /// This method delete a tag
                var model = this.Bind<DeleteTagModel>();

                BestMatchData.Instance.DeleteTag(model.tagID);

                // The deleted id is echoed back so the caller can match the reply to its request.
                return NancyUtils.JsonResponse(new { success = "Success", tagID = model.tagID });
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return NancyUtils.JsonResponse(e.Message);
            }

        }
        /// <summary>
        /// The logger is named after the declaring type, BestMatchModule.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
