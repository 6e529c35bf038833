// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Logging;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.Notifications;
using Owin;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    /// <summary>
    /// Active OpenID Connect sign-in: a 401 (or a challenge naming it) becomes a redirect to the provider's authorization
    /// endpoint (with PKCE and the protected properties in state); the answer on the redirect URI's path is redeemed at the
    /// token endpoint, its id_token validated with the provider's keys, and the identity signed in as SignInAsAuthenticationType.
    /// A sign-out naming it redirects to the provider's end-session endpoint.
    /// </summary>
    internal class OpenIdConnectAuthenticationMiddleware : OwinMiddleware
    {
        private const string StatePrefix = "OpenIdConnect.AuthenticationProperties=";
        private const string CodeVerifierKey = "code_verifier";
        private const string NonceKey = "nonce";
        /// <summary>
        /// Every middleware instance shares this one client and its fixed one-minute timeout,
        /// whereas Katana builds each middleware's backchannel from the options' handler and
        /// timeout.
        /// </summary>
        private static readonly HttpClient Backchannel = new HttpClient { Timeout = TimeSpan.FromMinutes(1) };
        private readonly IAppBuilder _app;
        private readonly OpenIdConnectAuthenticationOptions _options;
        private readonly DataProtector _protector;
        private readonly ConfigurationManager<OpenIdConnectConfiguration> _configuration;
        private readonly string _callbackPath;

        public OpenIdConnectAuthenticationMiddleware(OwinMiddleware next, IAppBuilder app, OpenIdConnectAuthenticationOptions options)
            : base(next)
        {
            _app = app;
            _options = options;
            // When neither the options nor the app properties give a sign-in type as a string, it
            // stays null here, whereas Katana's GetDefaultSignInAsAuthenticationType throws
            // InvalidOperationException.
            if (string.IsNullOrEmpty(options.SignInAsAuthenticationType) && app.Properties.TryGetValue(AppBuilderSecurityExtensions.DefaultSignInAsAuthenticationTypeKey, out var type))
            {
                options.SignInAsAuthenticationType = type as string;
            }
            _protector = new DataProtector(typeof(OpenIdConnectAuthenticationMiddleware).FullName, options.AuthenticationType, "v1");
            _configuration = new ConfigurationManager<OpenIdConnectConfiguration>(options.Authority.TrimEnd('/') + "/.well-known/openid-configuration",
                new OpenIdConnectConfigurationRetriever(), new HttpDocumentRetriever(Backchannel) { RequireHttps = options.RequireHttpsMetadata });
            // The callback path comes only from an absolute RedirectUri, so without one
            // InvokeCoreAsync never answers a request; Katana uses CallbackPath when it is set and
            // derives it from RedirectUri only otherwise.
            _callbackPath = Uri.TryCreate(options.RedirectUri, UriKind.Absolute, out var redirect) ? Uri.UnescapeDataString(redirect.AbsolutePath) : null;
        }

        public override Task Invoke(IOwinContext context) => new Handler(context, this).InvokeAsync(Next);

        private class Handler : AuthenticationHandler
        {
            private readonly OpenIdConnectAuthenticationMiddleware _owner;

            public Handler(IOwinContext context, OpenIdConnectAuthenticationMiddleware owner)
                : base(context, owner._options)
            {
                _owner = owner;
            }

            private OpenIdConnectAuthenticationOptions Options => _owner._options;

            protected override async Task<bool> InvokeCoreAsync()
            {
                var request = Context.Request;
                if (_owner._callbackPath == null || !string.Equals(request.PathBase.ToString() + request.Path, _owner._callbackPath, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                OpenIdConnectMessage message = null;
                if (request.Method == "GET" && request.QueryString.Length > 0)
                {
                    message = new OpenIdConnectMessage(OwinHelpers.ParseQuery(request.QueryString).ToDictionary(p => p.Key, p => new[] { p.Value }));
                }
                else if (request.Method == "POST" && (request.Headers["Content-Type"] ?? string.Empty).StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                {
                    message = new OpenIdConnectMessage(OwinHelpers.ReadForm(request.Body).ToDictionary(p => p.Key, p => new[] { p.Value }));
                }
                if (message?.State == null || !message.State.StartsWith(StatePrefix))
                {
                    return false;
                }
                var data = _owner._protector.Unprotect(message.State.Substring(StatePrefix.Length));
                var properties = data == null ? null : TicketSerializer.DeserializeProperties(data);
                if (properties == null)
                {
                    _owner._app.Write(typeof(OpenIdConnectAuthenticationMiddleware).FullName, TraceEventType.Warning, "The state field is missing or invalid.");
                    return false;
                }
                try
                {
                    if (!string.IsNullOrEmpty(message.Error))
                    {
                        throw new OpenIdConnectProtocolException(message.Error + " : " + message.ErrorDescription + " : " + message.ErrorUri);
                    }
                    var config = await _owner._configuration.GetConfigurationAsync(CancellationToken.None);
                    var ticket = string.IsNullOrEmpty(message.IdToken) ? null : ValidateIdToken(message.IdToken, config, properties);
                    if (!string.IsNullOrEmpty(message.Code))
                    {
                        var tokenRequest = new OpenIdConnectMessage
                        {
                            ClientId = Options.ClientId,
                            ClientSecret = Options.ClientSecret,
                            Code = message.Code,
                            GrantType = OpenIdConnectGrantTypes.AuthorizationCode,
                            RedirectUri = Options.RedirectUri,
                            Resource = Options.Resource,
                        };
                        if (properties.Dictionary.TryGetValue(CodeVerifierKey, out var verifier))
                        {
                            tokenRequest.SetParameter(CodeVerifierKey, verifier);
                        }
                        var codeReceived = new AuthorizationCodeReceivedNotification(Context, Options)
                        {
                            Code = message.Code,
                            AuthenticationTicket = ticket,
                            ProtocolMessage = message,
                            TokenEndpointRequest = tokenRequest,
                        };
                        await Options.Notifications.AuthorizationCodeReceived(codeReceived);
                        if (codeReceived.State != NotificationResultState.Continue)
                        {
                            return codeReceived.HandledResponse;
                        }
                        if (Options.RedeemCode)
                        {
                            var tokenResponse = await RedeemAsync(tokenRequest, config.TokenEndpoint);
                            var tokenReceived = new TokenResponseReceivedNotification(Context, Options) { ProtocolMessage = message, TokenEndpointResponse = tokenResponse };
                            await Options.Notifications.TokenResponseReceived(tokenReceived);
                            if (tokenReceived.State != NotificationResultState.Continue)
                            {
                                return tokenReceived.HandledResponse;
                            }
                            ticket = ValidateIdToken(tokenResponse.IdToken, config, properties);
                            if (Options.SaveTokens)
                            {
                                SaveTokens(ticket.Properties, tokenResponse);
                            }
                        }
                    }
                    if (ticket == null)
                    {
                        return false;
                    }
                    var validated = new SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(Context, Options)
                    {
                        AuthenticationTicket = ticket,
                        ProtocolMessage = message,
                    };
                    await Options.Notifications.SecurityTokenValidated(validated);
                    if (validated.State != NotificationResultState.Continue)
                    {
                        return validated.HandledResponse;
                    }
                    ticket = validated.AuthenticationTicket;
                    Context.Authentication.SignIn(ticket.Properties, ticket.Identity);
                    Context.Response.Redirect(ticket.Properties.RedirectUri ?? "/");
                    return true;
                }
                catch (Exception ex)
                {
                    var failed = new AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(Context, Options)
                    {
                        ProtocolMessage = message,
                        Exception = ex,
                    };
                    await Options.Notifications.AuthenticationFailed(failed);
                    if (failed.State != NotificationResultState.Continue)
                    {
                        return failed.HandledResponse;
                    }
                    throw;
                }
            }

            protected override async Task ApplyResponseCoreAsync()
            {
                var env = Context.Environment;
                var signOut = AuthenticationResponse.Lookup(env, AuthenticationManager.SignOutKey, Options.AuthenticationType, true);
                if (signOut != null)
                {
                    var config = await _owner._configuration.GetConfigurationAsync(CancellationToken.None);
                    if (!string.IsNullOrEmpty(config.EndSessionEndpoint))
                    {
                        await RedirectAsync(new OpenIdConnectMessage
                        {
                            IssuerAddress = config.EndSessionEndpoint,
                            RequestType = OpenIdConnectRequestType.Logout,
                            PostLogoutRedirectUri = signOut.Properties.RedirectUri ?? Options.PostLogoutRedirectUri,
                        });
                    }
                    return;
                }
                var challenge = AuthenticationResponse.Lookup(env, AuthenticationManager.ChallengeKey, Options.AuthenticationType, true);
                // Nothing here reads AuthenticationMode: any 401 with no challenge at all
                // redirects, and a 401 with challenges only for other types does not. Katana
                // redirects on a bare 401 only in Active mode, and in Passive mode waits for a
                // challenge that names it.
                if (Context.Response.StatusCode != 401 || (challenge == null && env.ContainsKey(AuthenticationManager.ChallengeKey)))
                {
                    return;
                }
                var properties = new AuthenticationProperties(new System.Collections.Generic.Dictionary<string, string>(challenge?.Properties.Dictionary ?? new System.Collections.Generic.Dictionary<string, string>()));
                properties.RedirectUri = properties.RedirectUri ?? Context.Request.Uri.ToString();
                var authorize = await _owner._configuration.GetConfigurationAsync(CancellationToken.None);
                var message = new OpenIdConnectMessage
                {
                    IssuerAddress = authorize.AuthorizationEndpoint,
                    RequestType = OpenIdConnectRequestType.Authentication,
                    ClientId = Options.ClientId,
                    RedirectUri = Options.RedirectUri,
                    Resource = Options.Resource,
                    ResponseType = Options.ResponseType,
                    ResponseMode = Options.ResponseMode,
                    Scope = Options.Scope,
                    Nonce = NewRandom(),
                };
                // The nonce travels inside the protected state, not in the nonce cookie Katana
                // writes. ValidateIdToken compares it and then removes it, so when the callback
                // carries both an id_token and a code, the id_token redeemed at the token endpoint
                // is compared against no nonce. No c_hash or at_hash check is made, unlike
                // Katana's protocol validator.
                properties.Dictionary[NonceKey] = message.Nonce;
                if (Options.UsePkce && Options.ResponseType.Contains(OpenIdConnectResponseType.Code))
                {
                    var verifier = NewRandom();
                    properties.Dictionary[CodeVerifierKey] = verifier;
                    using (var sha = SHA256.Create())
                    {
                        message.SetParameter("code_challenge", OwinHelpers.Base64UrlEncode(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))));
                    }
                    message.SetParameter("code_challenge_method", "S256");
                }
                message.State = StatePrefix + _owner._protector.Protect(TicketSerializer.SerializeProperties(properties));
                await RedirectAsync(message);
            }

            private async Task RedirectAsync(OpenIdConnectMessage message)
            {
                var notification = new RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(Context, Options) { ProtocolMessage = message };
                await Options.Notifications.RedirectToIdentityProvider(notification);
                if (!notification.HandledResponse)
                {
                    Context.Response.Redirect(message.RequestType == OpenIdConnectRequestType.Logout ? message.CreateLogoutRequestUrl() : message.CreateAuthenticationRequestUrl());
                }
            }

            private static async Task<OpenIdConnectMessage> RedeemAsync(OpenIdConnectMessage tokenRequest, string tokenEndpoint)
            {
                var response = await Backchannel.PostAsync(tokenEndpoint, new FormUrlEncodedContent(tokenRequest.Parameters));
                var body = await response.Content.ReadAsStringAsync();
                OpenIdConnectMessage result;
                try
                {
                    result = new OpenIdConnectMessage(body);
                }
                catch (Exception ex)
                {
                    throw new OpenIdConnectProtocolException("Failed to parse token response body as JSON. Status Code: " + (int)response.StatusCode, ex);
                }
                if (!response.IsSuccessStatusCode || !string.IsNullOrEmpty(result.Error))
                {
                    throw new OpenIdConnectProtocolException(result.Error + " : " + result.ErrorDescription + " : " + result.ErrorUri);
                }
                return result;
            }

            private AuthenticationTicket ValidateIdToken(string idToken, OpenIdConnectConfiguration config, AuthenticationProperties properties)
            {
                if (string.IsNullOrEmpty(idToken))
                {
                    throw new OpenIdConnectProtocolException("No id_token received.");
                }
                var parameters = Options.TokenValidationParameters.Clone();
                if (parameters.ValidAudience == null && parameters.ValidAudiences == null)
                {
                    parameters.ValidAudience = Options.ClientId;
                }
                if (parameters.ValidIssuer == null && parameters.ValidIssuers == null)
                {
                    parameters.ValidIssuer = config.Issuer;
                }
                if (parameters.IssuerSigningKey == null && parameters.IssuerSigningKeys == null)
                {
                    parameters.IssuerSigningKeys = config.SigningKeys;
                }
                var principal = new JwtSecurityTokenHandler().ValidateToken(idToken, parameters, out var token);
                var jwt = (JwtSecurityToken)token;
                if (properties.Dictionary.TryGetValue(NonceKey, out var nonce) && jwt.Payload.Nonce != nonce)
                {
                    throw new OpenIdConnectProtocolInvalidNonceException("The nonce in the id_token does not match the one sent.");
                }
                properties.Dictionary.Remove(NonceKey);
                properties.Dictionary.Remove(CodeVerifierKey);
                var claims = (ClaimsIdentity)principal.Identity;
                var identity = new ClaimsIdentity(claims.Claims, Options.SignInAsAuthenticationType, claims.NameClaimType, claims.RoleClaimType);
                if (Options.UseTokenLifetime)
                {
                    properties.IssuedUtc = jwt.ValidFrom;
                    properties.ExpiresUtc = jwt.ValidTo;
                }
                return new AuthenticationTicket(identity, properties);
            }

            private static void SaveTokens(AuthenticationProperties properties, OpenIdConnectMessage response)
            {
                foreach (var name in new[] { "access_token", "refresh_token", "id_token", "token_type" })
                {
                    if (!string.IsNullOrEmpty(response.GetParameter(name)))
                    {
                        properties.Dictionary[name] = response.GetParameter(name);
                    }
                }
                if (int.TryParse(response.ExpiresIn, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
                {
                    properties.Dictionary["expires_at"] = DateTimeOffset.UtcNow.AddSeconds(seconds).ToString("o", CultureInfo.InvariantCulture);
                }
            }

            private static string NewRandom()
            {
                var bytes = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(bytes);
                }
                return OwinHelpers.Base64UrlEncode(bytes);
            }
        }
    }
}
