/*
 * Nancy admin module that manages expert (agent) records over HTTP: it maps admin routes to
 * handlers that read, create, update, archive or bulk-create experts from an Active Directory
 * group. Each JSON handler is wrapped in a try/catch helper and a MinRoleJson check at
 * MaxRolePermissions.Admin. Every handler that changes experts also calls
 * ExpertPool.Instance.UpdatePool and then IpcPipes.Instance.UpdateExpertPools. Lookups by id
 * accept either an integer expert id or a Guid, resolved through GetExpertIdFromParameter.
 */
using System;
using Nancy;
using Nancy.Security;
using DataLayer;
using DataLayer.DTOs;
using log4net;
using System.Reflection;
using Newtonsoft.Json;
using QueueBot.Core;
using Chime.DirectoryServices;
using System.Collections.Generic;
using Chime.Enums;

namespace ChimeSH.Modules.Admin
{
	public class AgentModule : NancyModule
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public AgentModule() : base()
		{
			// Called in the constructor, so the authentication requirement covers every route
			// registered below.
			this.RequiresMSOwinAuthentication();

			Get["/Admin/AdminPeople"] = AdminPeople;

			Get["/Admin/GetExperts"] = GetExperts;

			Post["/Admin/CreateExpert"] = CreateExpert;

			Post["/Admin/UpdateExpert"] = UpdateExpert;

			Get["/Admin/User/{id}"] = GetUser;

			Delete["/Admin/DeleteExpert/{id}"] = DeleteExpert;

			Post["/Admin/CreateExpertADGroup"] = CreateExpertADGroup;
		}

		private dynamic AdminPeople(dynamic parameters)
		{
			this.RequiresMSOwinAuthentication();

			return Response.AsRedirect("~/#!/admin/people");
		}

		private dynamic GetExperts(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, p => NancyUtils.JsonResponse(
				AdminData.Instance.GetExperts())));
		}

		private dynamic CreateExpert(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, this.BindModel<CreateExpertModel>((model, p) =>
			{
				// The bound model is normalised with FixUp before any value is read from it.
				model.FixUp();
				string username = NancyUtils.GetUsername(Context);
				// The signed-in user's expert URI goes to the data layer along with the new
				// expert.
				string requestUri = ExpertData.Instance.GetExpertUri(username);
				AdminData.Instance.CreateExpert(model, requestUri);

				Log.InfoFormat("Created agent:\r\n\t{0}", model);

				ExpertPool.Instance.UpdatePool();
				IpcPipes.Instance.UpdateExpertPools();
				return this.SuccessResponse();
			})));
		}

		private dynamic UpdateExpert(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, this.BindModel<CreateExpertModel>((model, p) =>
			{
				model.FixUp();
				string username = NancyUtils.GetUsername(Context);
				string requestUri = ExpertData.Instance.GetExpertUri(username);

				AdminData.Instance.UpdateExpert(model, requestUri);
				Log.InfoFormat("Updated agent:\r\n\t{0}", model);
				// Only an update clears the role provider's ACL cache; create and archive here do
				// not.
				ChimeRoleProvider.ClearAclCache();

				ExpertPool.Instance.UpdatePool();
				IpcPipes.Instance.UpdateExpertPools();
				return this.SuccessResponse();
			})));
		}

		private dynamic GetUser(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, p =>
			{
				var expertId = GetExpertIdFromParameter(parameters.id);
				var expert = AdminData.Instance.GetExpert(expertId);
				return NancyUtils.JsonResponse(expert);
			}));
		}

		private dynamic DeleteExpert(dynamic parameters)
		{
			return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, _ =>
			{
				var expertId = GetExpertIdFromParameter(parameters.id);
				AdminData.Instance.ArchiveExpert(expertId);
				Log.InfoFormat("Archived agent {0}", expertId);

				ExpertPool.Instance.UpdatePool();
				IpcPipes.Instance.UpdateExpertPools();
				// Archiving also calls UpdateAllExpertList, which create and update here do not.
				IpcPipes.Instance.UpdateAllExpertList();
				return this.SuccessResponse();
			}));
		}

		private dynamic CreateExpertADGroup(dynamic parameters)
		{
			return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, this.BindModel<CreateExpertGroupModel>((model, p) =>
			{
				model.FixUp();

				//get AD Group members
				List<string> samNamesOfMembers = ADHelper.Get().GetGroupUserMembers(model.adGroupName, NameProperty.DisplayName, NameProperty.SamAccountName).Result;

				Dictionary<string, Dictionary<string, string>> adMemberNamesToAttributes = new Dictionary<string, Dictionary<string, string>>();

				//get member properties
				foreach (string sam in samNamesOfMembers)
				{
					// One directory lookup per member, keyed by SAM name; a repeated name
					// overwrites its earlier entry.
					Dictionary<string, string> properties = ADHelper.Get().GetUserProperty(sam,
						NameProperty.SamAccountName, new NameProperty[] {NameProperty.SipUri, NameProperty.FirstName, NameProperty.LastName, NameProperty.Mail, NameProperty.SamAccountName });

					adMemberNamesToAttributes[sam] = properties;
				}


                var error = AdminData.Instance.CreateExperts(model, adMemberNamesToAttributes);
                ExpertPool.Instance.UpdatePool();
                IpcPipes.Instance.UpdateExpertPools();


                // A null error means CreateExperts succeeded; any other value is logged and
                // returned with status 500. The pools are refreshed in both cases.
                if (error == null)
                {
                    return this.SuccessResponse();
                }
                else
                {
                    Log.Error(error);
                    return this.FailureResponse(error).WithStatusCode(500);
                }
			})));
		}

		/// <summary>
		/// A Guid string is mapped to the expert's integer id. Any other value is converted to int.
		/// For example, "/Admin/User/42" yields 42.
		/// </summary>
		private static int GetExpertIdFromParameter(dynamic parameter)
		{
			if (Guid.TryParse(parameter, out Guid id))
			{
				return ExpertData.Instance.GetExpertIdFromGuid(id);
			}
			return parameter;
		}
	}
}
