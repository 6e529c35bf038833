/*
 * Lets administrators read, save and test the translation token settings held in
 * ChimeSettings.Translation, and lets signed-in users fetch an access token. On reads, a stored
 * subscription key is replaced by Constants.FakePassword; save and test treat that placeholder as
 * "keep the stored key", so the real key is not sent to the browser. Both the test route and the
 * token route use the static GetTranslationToken, which returns the token text or throws an
 * HttpException with the service's status code.
 */
using System;
using System.Net.Http;
using System.Web;
using Chime;
using Nancy;
using Nancy.Security;
using Newtonsoft.Json;
using log4net;
using Chime.Settings;
using Chime.Enums;

namespace ChimeSH.Modules
{
    /// <summary>
    /// Settings shape exchanged with the admin page; SubscriptionKey may hold the placeholder
    /// instead of a real key.
    /// </summary>
    public class TranslationSettingsModel
    {
        public string AuthUrl { get; set; }
        public string SubscriptionKey { get; set; }
    }
    
    public class TranslationModule : NancyModule
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Matches an error body of the form {"error":{"code":...,"message":...}} so a readable
        /// message can be taken from a failed token request.
        /// </summary>
        private class TranslationTokenFailure
        {
            public class ErrorData
            {
                public int Code { get; set; }
                public string Message { get; set; }
            }

            public ErrorData Error { get; set; }

            public static TranslationTokenFailure Parse(string responseBody)
            {
                try
                {
                    return JsonConvert.DeserializeObject<TranslationTokenFailure>(responseBody);
                }
                catch (Exception ex)
                {
                    // A body that is not valid JSON is logged and yields null, so the caller keeps
                    // the raw response text as the message.
                    Log.Error("Exception in " + ex.TargetSite.Name, ex);
                }

                return null;
            }
        }

        public TranslationModule() : base()
        {
            Get["/Translation/Settings"] = GetTranslationSettings;
            Post["/Translation/Settings"] = SaveTranslationSettings;

            Post["Translation/Test"] = TestTranslationSettings;

            Get["/Translation/AccessToken"] = GetTranslationToken;
        }

        private object GetTranslationSettings(object arg)
        {
            return this.TryCatchJson(arg, this.MinRoleJson(MaxRolePermissions.ADMIN, o =>
            {
                string authUrl = ChimeSettings.Translation.AuthTokenUrl;
                string subscriptionKey = ChimeSettings.Translation.SubscriptionKey;
                // Only a non-empty key is masked, so an empty value shows the admin page that no
                // key is set.
                if (!string.IsNullOrEmpty(subscriptionKey))
                {
                    subscriptionKey = Constants.FakePassword;
                }
                return NancyUtils.JsonResponse(new TranslationSettingsModel() { AuthUrl = authUrl, SubscriptionKey = subscriptionKey });
            }));
        }

        private object SaveTranslationSettings(object arg)
        {
            return this.TryCatchJson(arg, this.MinRoleJson(MaxRolePermissions.ADMIN, this.BindModel<TranslationSettingsModel>((TranslationSettingsModel model, dynamic o) =>
            {
                ChimeSettings.Translation.AuthTokenUrl = model.AuthUrl;
                // When the posted key is the placeholder the stored key stays unchanged, while the
                // auth URL is always overwritten with the posted value.
                if (!Constants.IsFakePass(model.SubscriptionKey))
                {
                    ChimeSettings.Translation.SubscriptionKey = model.SubscriptionKey;
                }
                ChimeSettings.Save();
                return this.SuccessResponse();
            })));
        }

        private object TestTranslationSettings(object arg)
        {
            return this.TryCatchJson(arg, this.MinRoleJson(MaxRolePermissions.ADMIN, this.BindModel<TranslationSettingsModel>((TranslationSettingsModel model, dynamic o) =>
            {
                string authTokenUrl = model.AuthUrl;
                string subscriptionKey = model.SubscriptionKey;

                // This lets an edited auth URL be tested against the stored key without typing the
                // key again.
                if (Constants.IsFakePass(subscriptionKey))
                {
                    subscriptionKey = ChimeSettings.Translation.SubscriptionKey;
                }

                // The token is discarded: the test counts as passed if this call returns, because
                // a failed request throws.
                GetTranslationToken(authTokenUrl, subscriptionKey);

                return this.SuccessResponse();
            })));
        }

    private object GetTranslationToken(object arg)
    {
        this.RequiresMSOwinAuthentication();

        return this.TryCatchJson(arg, o =>
        {
            string authTokenUrl = ChimeSettings.Translation.AuthTokenUrl;
            string subscriptionKey = ChimeSettings.Translation.SubscriptionKey;

            // With no key configured, the route answers 501 Not Implemented and does not contact
            // the service.
            if (string.IsNullOrEmpty(subscriptionKey))
            {
                Log.Warn("GetTranslationToken: No Translation Service Subscription Key configured");
                return this.FailureResponse("No Translation Service Subscription Key configured").WithStatusCode(HttpStatusCode.NotImplemented);
            }

            return NancyUtils.JsonResponse(GetTranslationToken(authTokenUrl, subscriptionKey));
        });
    }

    private static object GetTranslationToken(string authTokenUrl, string subscriptionKey)
    {
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, authTokenUrl);
        request.Headers.Add("Ocp-Apim-Subscription-Key", subscriptionKey);

        HttpClient httpClient = new HttpClient();
        // Blocks on .Result, so the request thread waits for the remote service to answer.
        HttpResponseMessage response = httpClient.SendAsync(request).Result;
        if (response.IsSuccessStatusCode)
        {
            // cacheUtc records when the token was received, in round-trip ("O") UTC format.
            return new { token = response.Content.ReadAsStringAsync().Result, cacheUtc = DateTime.UtcNow.ToString("O") };
        }

        string responseBody = response.Content.ReadAsStringAsync().Result;
        TranslationTokenFailure failureModel = TranslationTokenFailure.Parse(responseBody);
        if (failureModel != null && failureModel.Error != null)
        {
            responseBody = failureModel.Error.Message;
        }
        // The exception carries the service's own status: a 401 from the service becomes an
        // HttpException with code 401 and the parsed message.
        throw new HttpException((int)response.StatusCode, responseBody);
    }
}
}
