using Chime.DirectoryServices;
using Chime.Settings;
using ChimeSH.Model;
using ChimeSH.Model.Common;
using ChimeSH.PresencePolling;
using ChimeSH.Startup;
using DataLayer;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Owin;
using Nancy.Security;
using QueueBot.Core;
using System;
using System.Linq;
using Chime.Enums;
using log4net;
using Microsoft.Owin.Logging;
using QueueBot.Interfaces;
using DataLayer.DTOs.Expert;
using DataLayer.DTOs.Queue;

namespace ChimeSH.Modules
{
    /// <summary>
    /// Entry points for the dashboard shell, sign-in and sign-out, and the frontend bootstrap data.
    /// </summary>
    public class HomeModule : NancyModule
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        public class IdTokenRequest
        {
            public string IdToken { get; set; }
        }

        public HomeModule()
        {
            Get["/"] = NgApp;
            Get["/Home/NotAuthorized"] = NotAuthorized;
            Get["/Home/NotAuthorizedJson"] = NotAuthorizedJson;
            Get["/Login"] = Login;
            // The same handler serves both GET and POST.
            Get["/Logout"] = Post["/Logout"] = Logout;
            Get["/LoggedOut"] = Post["/LoggedOut"] = LoggedOut;
            // Sends the browser back to the app root with an "a" query flag after authentication.
            Get["/post-auth"] = response => Response.AsRedirect("~/?a");
            Get["/Ding"] = Bootstrap;
            Post["/SignInWithToken"] = SignInWithToken;
        }
        
        /// <summary>
        /// Tenant and client IDs are read from settings on each construction and returned to the
        /// frontend by Bootstrap.
        /// </summary>
        public class AzureADModel
        {
            public AzureADModel()
            {
                tenant = ChimeSettings.Directory.AzureAD.AzureADTenantID;
                client = ChimeSettings.Directory.AzureAD.AzureADClientID;
            }
            public string tenant { get; }
            public string client { get; }
        }

        // Used to serve the dashboard
        private object NgApp(object parameters)
        {
            // Authentication is required before presence polling may be started.
            this.RequiresMSOwinAuthentication();

            if (!PresencePoller.Running) // Since the php service is no longer used when running against Chime SH, this is where polling is started
            {
                try
                {
                    // Polling starts only when it is not already running and CheckRestartUser
                    // accepts the current user.
                    if (PresencePoller.CheckRestartUser(Context.GetMSOwinUser()))
                        PresencePoller.InitializePresencePoller(Context); // Start up the polling since it's the first time a user is logging in
                }
                catch (NotAuthorizedException)
                {
                    // The user is refused with a 401 instead of the dashboard view.
                    return HttpStatusCode.Unauthorized;
                }
            }

            // NancyModel extended with our own params, injected here
            return this.TryCatchView(parameters, v => View["Views/Home/ngdash", new ModelBase(Context)]);
        }

        // Used by angular to determine if the user is authorized, if the user is redirected to this page, it means they don't have permissions to perform an action, however, they are still authenticated
        // as such, we don't return NotAuthorized, since we want to give them an improved view, explaining this
        private object NotAuthorized(object parameters)
        {
            try
            {
                return View["Views/Home/NotAuthorized", new ModelBase(Context)];
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return e.Message;
            }
        }

        /// <summary>
        /// Static because it needs no module context.
        /// </summary>
        private static object NotAuthorizedJson(object parameters)
        {
            try
            {
                return NancyUtils.JsonResponse("You are not authorized to perform this action");
            }
            catch (Exception e)
            {
                Log.Error("Exception in " + e.TargetSite.Name, e);
                return e.Message;
            }
        }

        private object Login(object parameters)
        {
            IAuthenticationManager authenticationManager = Context.GetAuthenticationManager();
            if (authenticationManager == null)
            {
                throw new NotSupportedException("An OWIN authentication manager cannot be extracted from NancyContext");
            }

            // This redirect will cause the OpenIdConnectMiddleware to redirect to the identity provider/login page for authentication
            var authProperties = new AuthenticationProperties()
            {
                RedirectUri = "/Chime",
                IsPersistent = true,
                AllowRefresh = true
            };
            // The challenge only acts on a 401 response, so the status below must stay 401.
            authenticationManager.Challenge(authProperties, OpenIdConnectAuthenticationDefaults.AuthenticationType);

            return HttpStatusCode.Unauthorized;
        }

        /// <summary>
        /// Signs the user out of all authentication middlewares.
        /// </summary>
        private object Logout(object parameters)
        {
            IAuthenticationManager authenticationManager = Context.GetAuthenticationManager();
            if (authenticationManager == null)
            {
                throw new NotSupportedException("An OWIN authentication manager cannot be extracted from NancyContext");
            }
            // Both the "cookie" scheme and the OpenID Connect scheme are signed out.
            authenticationManager.SignOut(
                "cookie",
                OpenIdConnectAuthenticationDefaults.AuthenticationType);

            var loginName = Context.GetUsername();
            var expert = ExpertPool.Instance.GetByLoginName(loginName);

            if (expert != null) //this will remove the agent from the queue when they log out, but presence will still sync from lync
            {
                expert.SetPresenceForAgent(PresenceAvailability.Offline, true);
            }

            //clear chime token
            var cookie = new SameSiteCookie("chimeToken", "", true, true, DateTime.UtcNow.AddDays(-1));
            // Deleted by sending an empty value that expired a day ago, with the same SameSite as
            // at sign-in.
            cookie.SameSite = SameSite.Strict;
            
            return this.SuccessResponse().WithCookie(cookie);
        }

        /// <summary>
        /// This is the page the user will be redirected to after the sign-out process is complete on the IdP/MS login side.
        /// </summary>
        private object LoggedOut(object parameters)
        {
            return Response.AsRedirect("~/Login");
        }

        /// <summary>
        /// Bootstrap is the first request made by the frontend, fills out module namespace with needed data
        /// </summary>
        /// <param name="parameters"></param>
        private object Bootstrap(object parameters)
        {
            // Failures come back through TryCatchJson2 as a 500 failure body.
            return this.TryCatchJson2(parameters, o =>
            {
                var azureADModel = new AzureADModel();
                return NancyUtils.JsonResponse(new
                {
                    Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    ServerLabel = ChimeSettings.WebServer.ServerLabel,
                    Success = true,
                    model = azureADModel,
                    UI = new
                    {
                        HomeTheme = ChimeSettings.UI.HomeTheme,
                        HomeLayout = ChimeSettings.UI.HomeLayout,
                        BackgroundLogo = ChimeSettings.UI.BackgroundLogo,
                        Backgrounds = ThemeSettings.backgrounds,
                        AllowGuestDashboard = ChimeSettings.UI.AllowGuestDashboard
                    },
                    Queues = QueueData.Instance.GetQueues(),
                    LongPollInterval = ChimeSettings.UI.LongPollInterval
                });
            });
        }

        /// <summary>
        /// Uses TryCatchJson, so errors come back as { error } rather than the success/failure
        /// shape.
        /// </summary>
        public object SignInWithToken(object parameters)
        {
            return this.TryCatchJson(parameters, o =>
            {
                var request = this.Bind<IdTokenRequest>();
                var owinContext = new OwinContext(Context.GetOwinEnvironment());

                // Sign-in runs first. If it throws, no chimeToken cookie is set.
                IdTokenCookieHeaderAuth.SignInWithToken(owinContext, request.IdToken);

                // The cookie carries the raw id token for one day.
                var cookie = new SameSiteCookie("chimeToken", request.IdToken, true, true, DateTime.UtcNow.AddDays(1));
                cookie.SameSite = SameSite.Strict;

                return this.SuccessResponse().WithCookie(cookie);
            });
        }
    }
}
