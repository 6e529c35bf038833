/*
 * Sets up Azure AD sign-in with OpenID Connect, using the authorization code flow with PKCE and a
 * cookie session, and redeems refresh tokens against the same authority. GetAuthority picks the
 * tenant path, and both the sign-in setup and RefreshToken build their endpoints from it. At
 * sign-in, the OpenID Connect middleware redeems the code itself and stores the tokens in the
 * cookie ticket. A successful token response triggers a Microsoft Graph profile lookup that is
 * only logged. Protocol failures are logged and redirected to the NotAuthorized page.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Chime.DirectoryServices.GraphApi;
using log4net;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Logging;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin.Security.Cookies;
using Owin;
using Chime.Settings;
using OpenIdConnectAuthenticationOptions = Microsoft.Owin.Security.OpenIdConnect.OpenIdConnectAuthenticationOptions;

namespace ChimeSH.Startup
{

    public static class PkceAuth
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One HttpClient instance is shared by every RefreshToken call instead of being created
        /// per call.
        /// </summary>
        private static readonly HttpClient RefreshClient = new HttpClient();

        /// <summary>
        /// With multi-tenant on, this yields "&lt;AuthorityHost&gt;/common"; otherwise it yields
        /// "&lt;AuthorityHost&gt;/&lt;tenant id&gt;". RefreshToken appends "/oauth2/token" to this
        /// value.
        /// </summary>
        public static string GetAuthority()
        {
            return ChimeSettings.Directory.AzureAD.IsAzureADMultiTenant
                ? ChimeSettings.Directory.AzureAD.AuthorityHost + "/common"
                : ChimeSettings.Directory.AzureAD.AuthorityHost + "/" + ChimeSettings.Directory.AzureAD.AzureADTenantID;
        }

        /// <summary>
        ///   Redeems a refresh token for a new set of tokens.
        /// </summary>
        /// <param name = "refreshToken" />
        /// <returns />
        public static async Task<OpenIdConnectMessage> RefreshToken(string refreshToken)
        {
            // Builds the refresh_token grant with the client secret in the form body; Resource
            // asks for a token whose audience is Microsoft Graph.
            var refreshMessage = new OpenIdConnectMessage
            {
                ClientId = ChimeSettings.Directory.AzureAD.AzureADClientID,
                Resource = "https://graph.microsoft.com",
                RefreshToken = refreshToken,
                GrantType = "refresh_token",
                ClientSecret = ChimeSettings.Directory.AzureAD.AzureADSecret,
            };

            // The message's Parameters dictionary is sent form-url-encoded as the POST body.
            var tokenResponseMessage = await RefreshClient.SendAsync(new HttpRequestMessage(HttpMethod.Post, GetAuthority() + "/oauth2/token")
            {
                Content = new FormUrlEncodedContent(refreshMessage.Parameters),
            });
            OpenIdConnectMessage result;
            try
            {
                // The body is parsed before the status is checked, so error responses still yield
                // their error fields. A body that isn't JSON, such as an HTML error page, lands in
                // the catch and is reported with its status code and content type.
                result = new OpenIdConnectMessage(await tokenResponseMessage.Content.ReadAsStringAsync());
            }
            catch (Exception exception)
            {
                throw new OpenIdConnectProtocolException(string.Format(
                            "Failed to parse token response body as JSON. Status Code: {0}. Content-Type: {1}", (int)tokenResponseMessage.StatusCode, tokenResponseMessage.Content.Headers.ContentType), exception);
            }
            // A failed status whose body parsed successfully is turned into an exception built
            // from the parsed error fields.
            if (!tokenResponseMessage.IsSuccessStatusCode)
                throw CreateOpenIdConnectProtocolException(result);
            return result;
        }

        /// <summary>
        /// Builds "error : description : uri", using placeholder text for a missing description or
        /// uri. For example, "invalid_grant" with neither field gives "invalid_grant :
        /// error_description is null : error_uri is null". The same three values go into Data so
        /// callers can read them separately.
        /// </summary>
        private static OpenIdConnectProtocolException CreateOpenIdConnectProtocolException(OpenIdConnectMessage message)
        {
            string errorDescription = message.ErrorDescription ?? "error_description is null";
            string errorUri = message.ErrorUri ?? "error_uri is null";
            OpenIdConnectProtocolException protocolException = new OpenIdConnectProtocolException(message.Error + " : " + errorDescription + " : " + errorUri);
            protocolException.Data["error"] = message.Error;
            protocolException.Data["error_description"] = errorDescription;
            protocolException.Data["error_uri"] = errorUri;
            return protocolException;
        }

        public static void SetupAuthenticationPKCE(IAppBuilder app)
        {
            // Routes OWIN's internal logging, including the OpenID Connect middleware's, into
            // log4net.
            app.SetLoggerFactory(new Log4NetLoggerFactory());
            // The cookie middleware must be registered before OpenID Connect, and its type
            // "cookie" must equal SignInAsAuthenticationType below so the sign-in result is stored
            // in this cookie. The cookie is only sent over HTTPS and is renewed as it is used.
            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = "cookie",
                CookieSecure = CookieSecureOption.Always,
                SlidingExpiration = true
            });
            string authority = GetAuthority();
            // Issuer validation is off in multi-tenant mode because tokens from /common carry each
            // tenant's own issuer. RedeemCode has the middleware exchange the code using
            // ClientSecret, and SaveTokens keeps the tokens in the ticket properties. With
            // UseTokenLifetime false, the cookie lifetime does not follow the token's expiry.
            app.UseOpenIdConnectAuthentication(new OpenIdConnectAuthenticationOptions
            {
                ClientId = ChimeSettings.Directory.AzureAD.AzureADClientID,
                Authority = authority,
                TokenValidationParameters = new TokenValidationParameters()
                {
                    ValidateIssuer = !ChimeSettings.Directory.AzureAD.IsAzureADMultiTenant,
                },
                RedirectUri = "https://" + ChimeSettings.WebServer.GetFQDN() + "/Chime/",
                PostLogoutRedirectUri = "https://" + ChimeSettings.WebServer.GetFQDN() + "/Chime/LoggedOut",
                Description = new AuthenticationDescription
                {
                    Caption = "Instant Chime"
                },
                SignInAsAuthenticationType = "cookie",
                Resource="https://graph.microsoft.com",
                RequireHttpsMetadata = false,
                UseTokenLifetime = false,
                RedeemCode = true,
                SaveTokens = true,
                ClientSecret = ChimeSettings.Directory.AzureAD.AzureADSecret,
                ResponseType = "code",
                ResponseMode = "query",
                UsePkce = true,
                Notifications = new OpenIdConnectAuthenticationNotifications
                {
                    RedirectToIdentityProvider = n =>
                    {
                        // Script requests marked with X-Requested-With are not redirected to the
                        // login page. HandledResponse stops the middleware's redirect, and any
                        // Set-Cookie header already on the response is dropped, so the script gets
                        // the unredirected response.
                        if (n.Request.Headers?["X-Requested-With"] == "XMLHttpRequest")
                        {
                            n.Response.Headers.Remove("Set-Cookie");
                            n.State = NotificationResultState.HandledResponse;
                        }

                        return Task.CompletedTask;
                    },
                    // Respond to successful Authorize and Token Requests
                    // https://docs.microsoft.com/en-us/azure/active-directory/develop/v2-oauth2-auth-code-flow
                    TokenResponseReceived = async n =>
                    {
                        // The access token is used only to fetch the user's Graph profile for the
                        // log line. A failure is logged and swallowed, so sign-in still completes.
                        string accessToken = n.TokenEndpointResponse.AccessToken;
                        if (accessToken != null)
                        {
                            try
                            {
                                var me = await ADHelperGraph.GetClient(accessToken).Me.Request().GetAsync();
                                Log.Info($"Got access token for {me.UserPrincipalName}");
                            }
                            catch (Exception ex) { Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);}
                        }
                    },
                    AuthenticationFailed = notification =>
                    {
                        // HandleResponse ends the middleware's own processing, so the redirect set
                        // next is the response the browser gets.
                        Log.Error(notification.ProtocolMessage, notification.Exception);
                        notification.HandleResponse();
                        notification.Response.Redirect("/Chime/Home/NotAuthorized");
                        return Task.CompletedTask;
                    }
                }
            });
        }
    }
}
