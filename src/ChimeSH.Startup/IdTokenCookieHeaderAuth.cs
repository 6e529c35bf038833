/*
 * For requests that are not yet authenticated, takes a JWT from an Authorization Bearer header, or
 * failing that from the chimeToken cookie. It validates the token against the OpenID configuration
 * of the authority that PkceAuth.GetAuthority returns, then sets the resulting principal on the
 * context before passing the request on. A rejected token is only logged at debug level, so the
 * request continues unauthenticated. SignInWithToken uses the same validation but also issues a
 * persistent sign-in. The configuration manager is held in static fields and rebuilt when the
 * authority changes.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Reflection;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Chime.Settings;
using log4net;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin;

namespace ChimeSH.Startup
{
    /// <summary>
    /// Signs in requests that carry an Azure AD ID token (e.g. from the Teams tab) instead of the sign-in cookie: in the
    /// chimeToken cookie or an "Authorization: Bearer" header. The token's signature, audience (Chime's client ID),
    /// issuer (single tenant) and lifetime are checked against the directory's OpenID configuration.
    /// </summary>
    public class IdTokenCookieHeaderAuth : OwinMiddleware
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string CookieName = "chimeToken";
        private const string AuthenticationType = "cookie";
        private static ConfigurationManager<OpenIdConnectConfiguration> _configuration;
        private static string _configurationAuthority;

        public IdTokenCookieHeaderAuth(OwinMiddleware next)
            : base(next)
        {
        }

        public override async Task Invoke(IOwinContext context)
        {
            // Requests that are already authenticated skip token handling entirely.
            if (context.Authentication.User?.Identity?.IsAuthenticated != true)
            {
                var header = context.Request.Headers["Authorization"];
                // A Bearer header takes precedence over the cookie. The prefix match ignores case,
                // and 7 is the length of "Bearer ".
                var token = header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                    ? header.Substring(7).Trim()
                    : NancyLatest.Csrf.GetCookieToken(context.Request.Headers["Cookie"], CookieName);
                if (!string.IsNullOrEmpty(token))
                {
                    try
                    {
                        context.Authentication.User = new ClaimsPrincipal(await ValidateToken(token));
                    }
                    catch (Exception ex)
                    {
                        Log.Debug("ID token not accepted: " + ex.Message);
                    }
                }
            }
            await Next.Invoke(context);
        }

        /// <summary>Checks the ID token and signs its user in (the cookie middleware then issues the sign-in cookie).</summary>
        public static void SignInWithToken(IOwinContext context, string idToken)
        {
            // Blocks on the async validation. A rejected token throws here, wrapped in an
            // AggregateException, instead of being swallowed as it is in Invoke.
            var identity = ValidateToken(idToken).Result;
            context.Authentication.User = new ClaimsPrincipal(identity);
            context.Authentication.SignIn(new Microsoft.Owin.Security.AuthenticationProperties { IsPersistent = true }, identity);
        }

        private static async Task<ClaimsIdentity> ValidateToken(string idToken)
        {
            var authority = PkceAuth.GetAuthority();
            // ConfigurationManager caches the downloaded metadata and signing keys, so it is kept
            // across calls and rebuilt only for a new authority.
            if (_configuration == null || _configurationAuthority != authority)
            {
                _configuration = new ConfigurationManager<OpenIdConnectConfiguration>(authority + "/v2.0/.well-known/openid-configuration", new OpenIdConnectConfigurationRetriever());
                _configurationAuthority = authority;
            }
            var config = await _configuration.GetConfigurationAsync(CancellationToken.None);
            // Lifetime is checked by the handler's default. The issuer check is turned off for
            // multi-tenant setups, where each tenant's tokens carry a different issuer.
            var parameters = new TokenValidationParameters
            {
                ValidAudience = ChimeSettings.Directory.AzureAD.AzureADClientID,
                ValidateIssuer = !ChimeSettings.Directory.AzureAD.IsAzureADMultiTenant,
                ValidIssuer = config.Issuer,
                IssuerSigningKeys = config.SigningKeys,
            };
            var claims = (ClaimsIdentity)new JwtSecurityTokenHandler().ValidateToken(idToken, parameters, out _).Identity;
            // Rebuilds the identity with the authentication type "cookie" so it counts as
            // authenticated, keeping the token's name and role claim types.
            return new ClaimsIdentity(claims.Claims, AuthenticationType, claims.NameClaimType, claims.RoleClaimType);
        }
    }
}
