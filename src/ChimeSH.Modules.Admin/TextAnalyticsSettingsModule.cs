/*
 * Provides admin-only endpoints that read, save and validate Text Analytics settings, and hands
 * all of the settings work to TextAnalyticsSettingsModel. GET returns FromSettings as JSON. The
 * POST binds the body and calls SaveToSettings. The Validate route binds the same model and runs
 * its test against the posted values without saving them.
 */
using System;
using System.Web;
using Nancy;
using ChimeSH.Modules;
using Nancy.Security;
using Chime.Enums;
using Chime.Settings;
using ChimeSH.Model.Admin;

namespace ChimeSH.Modules.Admin
{
    public class TextAnalyticsSettingsModule : NancyModule
    {

        public TextAnalyticsSettingsModule()
        { 
            // Authentication applies to all three routes; each handler also requires the Admin
            // role through MinRoleJson.
            this.RequiresMSOwinAuthentication();
            Get["/Admin/Settings/TextAnalytics"] = GetTextAnalyticsSettings;
            Post["/Admin/Settings/TextAnalytics"] = SetTextAnalyticsSettings;
            Post["/Admin/Settings/TextAnalytics/Validate"] = TestTextAnalyticsSettings;
        }

        private object GetTextAnalyticsSettings(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin, o =>
            {
                return NancyUtils.JsonResponse(TextAnalyticsSettingsModel.FromSettings());
            }));
        }

        private object SetTextAnalyticsSettings(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin,
                this.BindModel<TextAnalyticsSettingsModel>((model, o) =>
                {
                    model.SaveToSettings();
                    return this.SuccessResponse();
                })));
        }

        private object TestTextAnalyticsSettings(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleJson(MaxRolePermissions.Admin,
                this.BindModel<TextAnalyticsSettingsModel>((model, o) =>
                {
                    try
                    {
                        // Blocks on the test task's Result. True gives a success response; false
                        // gives a failure response that names the posted endpoint URL.
                        return model.TestAnalyticsSettings().Result ? this.SuccessResponse() : this.FailureResponse("Unable to contact Azure Text Analytics API at " + model.EndpointUrl);
                    }
                    catch (AggregateException ex)
                    {
                        // Blocking on Result wraps failures in an AggregateException. The inner
                        // exception is rethrown when there is one, so TryCatchJson2 reports the
                        // underlying error instead of the wrapper.
                        throw ex?.InnerException ?? ex;
                    }
                })));
        }
    }
}
