/*
 * Builds the OWIN pipeline in Configuration. It first raises the HttpListener limits, then adds
 * logging, header, verb-tampering and HTTPS middleware, two authentication stages, SignalR under
 * /signalr, and finally Nancy. Each middleware wraps those added after it, so this order decides
 * what each one sees. SetupAuthentication and AuthorizationCodeReceived form a separate cookie and
 * OpenID Connect setup: there, code redemption goes through ADAL with either a client secret or a
 * certificate.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Cors;
using Chime.DirectoryServices.GraphApi;
using Chime.Settings;
using Microsoft.AspNet.SignalR;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Host.HttpListener;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;
using Owin;

namespace ChimeSH.Startup
{
    public class Startup
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public void Configuration(IAppBuilder app)
        {
            // Runs before any middleware is added; it works on the host's listener, not the
            // pipeline.
            SetupRateLimits(app);
            // Added first so its logging and exception handling wrap every later component.
            app.Use(typeof(LogEverythingMiddleware));
            app.Use(typeof(HTTPHeaderMiddleware));
            app.Use(typeof(AntiVerbTamperingContentMiddleware));
            // Maps the name "System.Security.Cryptography.SHA256" to SHA256Cng, so anything that
            // creates a hash by that name through CryptoConfig gets the CNG implementation.
            CryptoConfig.AddAlgorithm(typeof(SHA256Cng), "System.Security.Cryptography.SHA256");
            SetupHttpsRedirect(app);
            // Placed ahead of the OpenID Connect middleware, so it sees each request first.
            app.Use(typeof(IdTokenCookieHeaderAuth));
            PkceAuth.SetupAuthenticationPKCE(app);
            SetupSignalR(app);
            // Added last: requests reach Nancy only if no earlier component ended them, and
            // /signalr requests branch off before this point.
            SetupNancy(app);
        }

        /// <summary>
        /// The default http rate limits were causing problems in high load situations. Increasing
        /// the numbers seems to have helped, we need to constantly keep an eye on this.
        /// There is also the possibility that some Graph calls are
        /// not using connection pooling - after upgrading to Graph 3 this may be a problem.
        /// </summary>
        private void SetupRateLimits(IAppBuilder app)
        {
            // The listener is looked up in app.Properties by its type's full name. If the key is
            // missing, the indexer throws and startup fails.
            var listener = (OwinHttpListener)app.Properties[typeof(OwinHttpListener).FullName];
            // The current values are logged first, so they can be compared with the configured
            // ones that replace them next.
            listener.GetRequestProcessingLimits(out int maxAccepts, out int maxRequests);
            Log.Info($@"
Default Http server rate limits:
	maxAccepts: {maxAccepts}
	maxRequests: {maxRequests}");

            listener.SetRequestQueueLimit(ChimeSettings.WebServer.RequestQueueLimit);
            listener.SetRequestProcessingLimits(ChimeSettings.WebServer.MaxAccepts, ChimeSettings.WebServer.MaxRequests);
        }

        private static void SetupNancy(IAppBuilder app)
        {
            app.UseNancy();
        }

        private void SetupAuthentication(IAppBuilder app)
        {
            Log.Info("Using Azure AD authentication");

            // "Cookies" matches the default AuthenticationType of CookieAuthenticationOptions, so
            // the OpenID Connect result is stored by the cookie middleware set up next.
            app.SetDefaultSignInAsAuthenticationType("Cookies");

            // Setup cookie based authentication

            app.UseCookieAuthentication(new CookieAuthenticationOptions()
            {
                CookieSecure = CookieSecureOption.Always,
                CookieHttpOnly = true,
                ExpireTimeSpan = TimeSpan.FromDays(365),
                SlidingExpiration = true,
            });

            // Setup AD provider for owin

            app.UseOpenIdConnectAuthentication(new OpenIdConnectAuthenticationOptions
            {
                UseTokenLifetime = false,
                ClientId = ChimeSettings.Directory.AzureAD.AzureADClientID,
                Authority = GetAuthority(),
                RedirectUri = "https://" + ChimeSettings.WebServer.GetFQDN() + "/Chime/",
                PostLogoutRedirectUri = "https://" + ChimeSettings.WebServer.GetFQDN() + "/Chime/LoggedOut",
                Description = new AuthenticationDescription
                {
                    Caption = "Instant Chime"
                },
                TokenValidationParameters = new TokenValidationParameters
                {
                    // This is a hack but it's too much work trying to support multiple issuer values
                    ValidateIssuer = false,
                },
                Notifications = new OpenIdConnectAuthenticationNotifications
                {
                    AuthorizationCodeReceived = AuthorizationCodeReceived,
                    AuthenticationFailed = notification =>
                    {
                        // These two failures are passed on rather than redirected, so the request
                        // continues down the pipeline.
                        if (notification.Exception.Message.StartsWith("OICE_20004") || notification.Exception.Message.Contains("IDX10311"))
                        {
                            // unknown_error Code needed to decrypt response is empty and Unable to unprotect the message.State are normal, skip to the SecurityTokenValidated notification below 
                            notification.SkipToNextMiddleware();
                            return Task.CompletedTask;
                        }

                        // Failed to redeem auth code. Make sure you've added the code in Notifications.AuthorizationCodeReceived
                        Log.Error(notification.ProtocolMessage, notification.Exception);

                        // Every other failure is logged and ends with a redirect to the
                        // NotAuthorized page.
                        notification.HandleResponse();
                        notification.Response.Redirect("/Chime/Home/NotAuthorized");
                        return Task.CompletedTask;
                    },
                    RedirectToIdentityProvider = notification =>
                    {
                        if (notification.Request.Headers?["X-Requested-With"] == "XMLHttpRequest")
                        {
                            notification.Response.Headers.Remove("Set-Cookie");
                            notification.State = NotificationResultState.HandledResponse;
                        }

                        return Task.CompletedTask;
                    },
                    // Extend persisted cookies to one year instead of the default two weeks
                    SecurityTokenValidated = notification =>
                    {
                        // The cookie becomes persistent, with an expiry counted from the start of
                        // the current day rather than from the sign-in time.
                        notification.AuthenticationTicket.Properties.IsPersistent = true;
                        notification.AuthenticationTicket.Properties.ExpiresUtc = DateTime.Today.AddDays(365);
                        return Task.CompletedTask;
                    }
                }
            });
        }

        /// <summary>
        /// Exchanges the authorization code for a Microsoft Graph token using ADAL, then calls
        /// Graph's /me/ endpoint to check that the token works. The token and the profile are not
        /// stored. Any exception is logged and swallowed, so sign-in is not interrupted.
        /// </summary>
        private async Task AuthorizationCodeReceived(AuthorizationCodeReceivedNotification context)
        {
            try
            {
                Log.Info("Acquiring access token for " + context.AuthenticationTicket?.Identity?.Name);
                var clientId = ChimeSettings.Directory.AzureAD.AzureADClientID;
                var authority = GetAuthority();
                var resourceId = "https://graph.microsoft.com";
                var code = context.Code;
                // The redirect URI sent with the code must equal the one used in the authorization
                // request (the RedirectUri option), or the token endpoint rejects the code.
                var uri = new Uri("https://" + ChimeSettings.WebServer.GetFQDN() + "/Chime/");

                var authCxt = new AuthenticationContext(authority);

                AuthenticationResult result;

                // The client proves its identity with either the configured secret or a
                // certificate, chosen by the UseCertificate setting.
                if (!ChimeSettings.Directory.AzureAD.UseCertificate)
                {
                    var clientSecret = ChimeSettings.Directory.AzureAD.AzureADSecret;
                    var clientCredential = new ClientCredential(clientId, clientSecret);
                    result = await authCxt.AcquireTokenByAuthorizationCodeAsync(
                        code,
                        uri,
                        clientCredential,
                        resourceId);
                }
                else
                {
                    // The certificate is found by thumbprint through ADHelperGraph.
                    var cert = ADHelperGraph.GetCertificate(ChimeSettings.Directory.AzureAD.CertificateThumbprint);
                    var clientCert = new ClientAssertionCertificate(clientId, cert);
                    result = await authCxt.AcquireTokenByAuthorizationCodeAsync(
                        code,
                        uri,
                        clientCert,
                        resourceId);
                }

                // use token to access data
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", result.AccessToken);
                    // Waits synchronously for the call; a non-2xx status makes
                    // EnsureSuccessStatusCode throw into the catch below.
                    var jsonResult =
                        httpClient.GetAsync(ChimeSettings.Directory.AzureAD.GraphApiEndpoint + "/me/")
                            .Result.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex) { Log.Error($"Exception in {ex.TargetSite.Name}", ex); }
        }

        /// <summary>
        /// Same tenant selection as PkceAuth.GetAuthority: "&lt;AuthorityHost&gt;/common" for
        /// multi-tenant, otherwise "&lt;AuthorityHost&gt;/&lt;tenant id&gt;".
        /// </summary>
        public static string GetAuthority()
        {
            return ChimeSettings.Directory.AzureAD.IsAzureADMultiTenant
                ? ChimeSettings.Directory.AzureAD.AuthorityHost + "/common"
            : ChimeSettings.Directory.AzureAD.AuthorityHost + "/" + ChimeSettings.Directory.AzureAD.AzureADTenantID;
        }

        /// <summary>
        /// If registration throws, the error is logged and the pipeline is built without the HTTPS
        /// redirect.
        /// </summary>
        private static void SetupHttpsRedirect(IAppBuilder app)
        {
            try
            {
                app.Use(typeof(ForceHttpsMiddleware));
            }
            catch (Exception ex) { Log.Error($"Exception in {ex.TargetSite.Name}", ex);}
        }

        private static void SetupSignalR(IAppBuilder app)
        {
            try
            {
                Log.Info("Mapping signalr");
                // Requests under /signalr run only this branch's CORS and SignalR components and
                // never reach Nancy.
                app.Map("/signalr", map =>
                {
                    // Setup the CORS middleware to run before SignalR.
                    // This allows only the server's own origin. You can 
                    // configure the set of origins and/or http verbs by
                    // providing a cors options with a different policy.
                    map.UseCors(new CorsOptions
                    {
                        PolicyProvider = new CorsPolicyProvider
                        {
                            PolicyResolver = context =>
                            {
                                // The policy is built on each request. It allows only the server's
                                // own HTTPS origin, with any header and method, and with
                                // credentials so cookies accompany the cross-origin calls.
                                var policy = new CorsPolicy { AllowAnyHeader = true, AllowAnyMethod = true, SupportsCredentials = true };
                                policy.Origins.Add("https://" + ChimeSettings.WebServer.GetFQDN());
                                return Task.FromResult(policy);
                            }
                        }
                    });
                    // Detailed hub errors are sent to clients, JavaScript proxies are generated
                    // for the hubs, and JSONP is refused.
                    var hubConfiguration = new HubConfiguration
                    {
                        EnableJSONP = false,
                        EnableDetailedErrors = true,
                        EnableJavaScriptProxies = true,
                    };
                    // Run the SignalR pipeline. We're not using MapSignalR
                    // since this branch already runs under the "/signalr"
                    // path.
                    map.RunSignalR(hubConfiguration);
                });
            }
            catch (Exception ex) { Log.Error($"Exception in {ex.TargetSite.Name}", ex);}
        }
    }
}
