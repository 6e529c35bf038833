/*
 * Nancy admin endpoints that list, create and delete API keys. Each route requires MS OWIN
 * authentication and runs its body through MinRoleJson with the ApiKeys permission, wrapped by
 * TryCatchJson2. Creating a key for an expert replaces any key already stored under that expert's
 * login name.
 */
using System;
using System.Reflection;
using Chime.Enums;
using ChimeSH.ApiKeys;
using log4net;
using Nancy;
using Nancy.Security;
using DataLayer;

namespace ChimeSH.Modules.Admin
{
    public class ApiKeyModule : NancyModule
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ApiKeyModule() : base()
        {
            this.RequiresMSOwinAuthentication();

            Get["/Admin/Settings/ApiKeys"] = GetApiKeys;
            Post["/Admin/Settings/ApiKeys/Create/{agentId}"] = CreateKey;
            Delete["/Admin/Settings/ApiKeys/{key}"] = DeleteApiKey;
        }

        private dynamic GetApiKeys(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.ApiKeys, o =>
            {
                return NancyUtils.JsonResponse(ApiKeyStore.GetKeys());
            }));
        }

        private dynamic CreateKey(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.ApiKeys, o =>
            {
                var agentId = GetExpertIdFromParameter(o.agentId);
                var expert = AdminData.Instance.GetExpert(agentId);
                // Removing the old key before adding the new one leaves at most one key per login
                // name, so a repeated create rotates the key rather than adding a second.
                var existingKey = ApiKeyStore.GetKeyForUser(expert.loginName);
                if (existingKey != null)
                {
                    ApiKeyStore.RemoveKey(existingKey.Key);
                }
                // A fresh Guid is the key value, stamped with the UTC creation time.
                var newKey = new ApiKey(expert.loginName, Guid.NewGuid(), DateTime.UtcNow);
                ApiKeyStore.AddKey(newKey);

                return NancyUtils.JsonResponse(newKey);
            }));
        }

        private dynamic DeleteApiKey(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.ApiKeys, o =>
            {
                ApiKeyStore.RemoveKey((Guid)o.key);

                return this.SuccessResponse();
            }));
        }


        private static int GetExpertIdFromParameter(dynamic parameter)
        {
            Guid guidOut;
            // The agentId segment may be a Guid, which ExpertData resolves to a numeric id, or
            // otherwise is cast straight to int; for example "42" is not a Guid, so it yields 42.
            return Guid.TryParse(parameter, out guidOut) ? ExpertData.Instance.GetExpertIdFromGuid(guidOut) : (int)parameter;
        }
    }
}
