// Stand-in for Microsoft's cloud: Azure AD sign-in (OpenID Connect metadata, authorization, token and end-session
// endpoints) for the tenant and app registrations in directory.json; users sign in with their password from it.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace MicrosoftCloud
{
    public static class SignIn
    {
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);
        private static readonly string[] OpenIdScopes = { "openid", "profile", "email", "offline_access" };

        /// <summary>Authorization codes not yet redeemed, and the refresh tokens issued (opaque, as Azure AD's).</summary>
        private static readonly ConcurrentDictionary<string, Grant> Codes = new ConcurrentDictionary<string, Grant>();
        private static readonly ConcurrentDictionary<string, Grant> RefreshTokens = new ConcurrentDictionary<string, Grant>();

        private record Grant(string ClientId, string RedirectUri, string Challenge, string ChallengeMethod, string Nonce, string UserId, string Resource, string Scope);

        public static void Map(WebApplication app, CloudDirectory directory)
        {
            app.MapGet("/{tenant}/.well-known/openid-configuration", (string tenant) => Configuration(directory, tenant, false));
            app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (string tenant) => Configuration(directory, tenant, true));
            app.MapGet("/{tenant}/discovery/keys", () => Results.Json(Tokens.KeySet()));
            app.MapGet("/{tenant}/discovery/v2.0/keys", () => Results.Json(Tokens.KeySet()));
            app.MapPost("/{tenant}/oauth2/token", (string tenant, HttpRequest request) => Token(directory, tenant, false, request));
            app.MapPost("/{tenant}/oauth2/v2.0/token", (string tenant, HttpRequest request) => Token(directory, tenant, true, request));
            app.MapGet("/{tenant}/oauth2/authorize", (string tenant, HttpRequest request) => Authorize(directory, tenant, false, request));
            app.MapPost("/{tenant}/oauth2/authorize", (string tenant, HttpRequest request) => Authorize(directory, tenant, false, request));
            app.MapGet("/{tenant}/oauth2/v2.0/authorize", (string tenant, HttpRequest request) => Authorize(directory, tenant, true, request));
            app.MapPost("/{tenant}/oauth2/v2.0/authorize", (string tenant, HttpRequest request) => Authorize(directory, tenant, true, request));
            app.MapGet("/{tenant}/oauth2/logout", (string post_logout_redirect_uri) => SignOut(post_logout_redirect_uri));
            app.MapGet("/{tenant}/oauth2/v2.0/logout", (string post_logout_redirect_uri) => SignOut(post_logout_redirect_uri));
            // The admin consent endpoint here redirects straight back with admin_consent=True. It
            // asks for no administrator sign-in and does not check redirect_uri, unlike Azure AD,
            // which has an administrator sign in and consent first.
            app.MapGet("/{tenant}/adminconsent", (string client_id, string redirect_uri, string state) => directory.App(client_id) == null
                ? Page("Consent request not valid", "<p>AADSTS700016: unknown client_id.</p>", 400)
                : Results.Redirect(redirect_uri + (redirect_uri.Contains('?') ? "&" : "?") + "admin_consent=True&tenant=" + directory.Tenant.Id + (state == null ? string.Empty : "&state=" + Uri.EscapeDataString(state))));
        }

        /// <summary>The tenant id a path's tenant segment names (its id, its name, common), or null.</summary>
        private static string TenantId(CloudDirectory directory, string tenant) =>
            new[] { directory.Tenant.Id, directory.Tenant.Name, "common", "botframework.com" }.Contains(tenant, StringComparer.OrdinalIgnoreCase)
                ? (tenant == "botframework.com" ? tenant : directory.Tenant.Id)
                : null;

        private static string Issuer(CloudDirectory directory, string tenantId, bool v2) => directory.BaseUrl + "/" + tenantId + (v2 ? "/v2.0" : "/");

        private static IResult Configuration(CloudDirectory directory, string tenant, bool v2)
        {
            // For common, the issuer here is the concrete tenant id, unlike Azure AD's common
            // metadata, whose issuer holds a {tenantid} placeholder. Tenant segments such as
            // organizations or consumers give 404 here, though Azure AD accepts them.
            var tenantId = TenantId(directory, tenant);
            if (tenantId == null)
            {
                return Results.NotFound();
            }
            var endpoints = directory.BaseUrl + "/" + tenant + "/oauth2/" + (v2 ? "v2.0/" : string.Empty);
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = Issuer(directory, tenantId, v2),
                ["authorization_endpoint"] = endpoints + "authorize",
                ["token_endpoint"] = endpoints + "token",
                ["end_session_endpoint"] = endpoints + "logout",
                ["jwks_uri"] = directory.BaseUrl + "/" + tenant + "/discovery/" + (v2 ? "v2.0/" : string.Empty) + "keys",
                ["response_types_supported"] = new[] { "code", "id_token", "code id_token" },
                ["response_modes_supported"] = new[] { "query", "fragment", "form_post" },
                ["subject_types_supported"] = new[] { "pairwise" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_post" },
                ["scopes_supported"] = OpenIdScopes,
                ["claims_supported"] = new[] { "sub", "iss", "aud", "exp", "iat", "nbf", "nonce", "name", "preferred_username", "upn", "unique_name", "oid", "tid" },
            });
        }

        /// <summary>The resource an access token is for: the v1 resource, else the first scope's resource (Graph for plain scope names).</summary>
        private static string Audience(string resource, string scope)
        {
            if (!string.IsNullOrEmpty(resource))
            {
                return resource.TrimEnd('/');
            }
            var first = (scope ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(s => !OpenIdScopes.Contains(s));
            if (first == null || !first.Contains("://"))
            {
                return "https://graph.microsoft.com";
            }
            var path = first.IndexOf('/', first.IndexOf("://") + 3);
            return path < 0 ? first : first.Substring(0, path);
        }

        private static IResult Error(string error, string description, int status = 400) =>
            Results.Json(new { error, error_description = description }, statusCode: status);

        private static async Task<IResult> Token(CloudDirectory directory, string tenant, bool v2, HttpRequest request)
        {
            var tenantId = TenantId(directory, tenant);
            if (tenantId == null)
            {
                return Error("invalid_request", "AADSTS90002: Tenant '" + tenant + "' not found.");
            }
            var form = await request.ReadFormAsync();
            // The client secret is read only from the form body, never from an HTTP Basic header,
            // and it is required for every grant, PKCE code redemptions included. Azure AD also
            // accepts Basic authentication and lets public clients redeem codes without a secret.
            string clientId = form["client_id"], secret = form["client_secret"];
            var app = directory.App(clientId);
            if (app == null)
            {
                return Error("unauthorized_client", "AADSTS700016: Application with identifier '" + clientId + "' was not found in the directory.");
            }
            if (app.Secret != secret)
            {
                return Error("invalid_client", "AADSTS7000215: Invalid client secret provided.", 401);
            }
            var issuer = Issuer(directory, tenantId, v2);
            switch ((string)form["grant_type"])
            {
                case "client_credentials":
                    // The scope of a v2 client_credentials request need not end in /.default here,
                    // as Azure AD requires it to.
                    var audience = Audience(form["resource"], form["scope"]);
                    var claims = new Dictionary<string, object> { ["tid"] = tenantId, ["appid"] = app.ClientId, ["azp"] = app.ClientId, ["idtyp"] = "app", ["ver"] = v2 ? "2.0" : "1.0" };
                    return Results.Json(new
                    {
                        token_type = "Bearer",
                        expires_in = (int)TokenLifetime.TotalSeconds,
                        ext_expires_in = (int)TokenLifetime.TotalSeconds,
                        access_token = Tokens.Issue(issuer, audience, claims, TokenLifetime),
                    });
                case "authorization_code":
                    // Codes stay redeemable here until used, however long that takes, unlike Azure
                    // AD's authorization codes, which expire after about ten minutes.
                    if (!Codes.TryRemove((string)form["code"] ?? string.Empty, out var grant) || grant.ClientId != app.ClientId)
                    {
                        return Error("invalid_grant", "AADSTS70008: The provided authorization code is invalid or has expired.");
                    }
                    if (!string.IsNullOrEmpty(form["redirect_uri"]) && form["redirect_uri"] != grant.RedirectUri)
                    {
                        return Error("invalid_grant", "AADSTS50148: The redirect_uri does not match the one of the authorization request.");
                    }
                    if (grant.Challenge != null && Challenge(form["code_verifier"], grant.ChallengeMethod) != grant.Challenge)
                    {
                        return Error("invalid_grant", "AADSTS501481: The Code_Verifier does not match the code_challenge supplied in the authorization request.");
                    }
                    return UserTokens(directory, tenantId, v2, app, directory.User(grant.UserId), grant.Nonce, grant.Resource ?? form["resource"], grant.Scope ?? form["scope"]);
                case "refresh_token":
                    // Refresh tokens never expire here and last for the life of the process,
                    // unlike Azure AD's, which have a limited lifetime.
                    if (!RefreshTokens.TryGetValue((string)form["refresh_token"] ?? string.Empty, out var refresh) || refresh.ClientId != app.ClientId)
                    {
                        return Error("invalid_grant", "AADSTS9002313: Invalid request. The refresh token is malformed or not valid.");
                    }
                    return UserTokens(directory, tenantId, v2, app, directory.User(refresh.UserId), null,
                        form["resource"].Count > 0 ? form["resource"] : refresh.Resource, form["scope"].Count > 0 ? form["scope"] : refresh.Scope);
                default:
                    return Error("unsupported_grant_type", "AADSTS70003: The grant type '" + form["grant_type"] + "' is not supported.");
            }
        }

        /// <summary>The PKCE code challenge of a verifier (S256, or the verifier itself for "plain").</summary>
        private static string Challenge(string verifier, string method) =>
            method == "plain" ? verifier : Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier ?? string.Empty)));

        /// <summary>The claims naming a user in the id and access tokens (v1: given and family name; v2: preferred_username).</summary>
        private static Dictionary<string, object> UserClaims(User user, string tenantId, bool v2)
        {
            // In this stub sub is the user's object id, the same in every app, unlike Azure AD,
            // where sub is pairwise: it differs per application and from oid.
            var claims = new Dictionary<string, object>
            {
                ["tid"] = tenantId,
                ["oid"] = user.Id,
                ["sub"] = user.Id,
                ["upn"] = user.UserPrincipalName,
                ["unique_name"] = user.UserPrincipalName,
                ["name"] = user.DisplayName,
                ["ver"] = v2 ? "2.0" : "1.0",
            };
            if (v2)
            {
                claims["preferred_username"] = user.UserPrincipalName;
            }
            else
            {
                claims["given_name"] = user.GivenName;
                claims["family_name"] = user.Surname;
            }
            return claims;
        }

        private static string IdToken(CloudDirectory directory, string tenantId, bool v2, AppRegistration app, User user, string nonce)
        {
            var claims = UserClaims(user, tenantId, v2);
            if (nonce != null)
            {
                claims["nonce"] = nonce;
            }
            return Tokens.Issue(Issuer(directory, tenantId, v2), app.ClientId, claims, TokenLifetime);
        }

        private static string AccessToken(CloudDirectory directory, string tenantId, bool v2, AppRegistration app, User user, string audience, string scope)
        {
            var claims = UserClaims(user, tenantId, v2);
            claims["appid"] = claims["azp"] = app.ClientId;
            claims["scp"] = string.Join(' ', (scope ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(s => !OpenIdScopes.Contains(s)));
            return Tokens.Issue(Issuer(directory, tenantId, v2), audience, claims, TokenLifetime);
        }

        /// <summary>The token response of a signed-in user: id, access and refresh tokens.</summary>
        private static IResult UserTokens(CloudDirectory directory, string tenantId, bool v2, AppRegistration app, User user, string nonce, string resource, string scope)
        {
            var audience = Audience(resource, scope);
            var refresh = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
            RefreshTokens[refresh] = new Grant(app.ClientId, null, null, null, null, user.Id, resource, scope);
            return Results.Json(new Dictionary<string, object>
            {
                ["token_type"] = "Bearer",
                ["scope"] = scope ?? string.Empty,
                ["resource"] = audience,
                ["expires_in"] = (int)TokenLifetime.TotalSeconds,
                ["ext_expires_in"] = (int)TokenLifetime.TotalSeconds,
                ["expires_on"] = DateTimeOffset.UtcNow.Add(TokenLifetime).ToUnixTimeSeconds(),
                ["access_token"] = AccessToken(directory, tenantId, v2, app, user, audience, scope),
                ["refresh_token"] = refresh,
                ["id_token"] = IdToken(directory, tenantId, v2, app, user, nonce),
            });
        }

        /// <summary>
        /// The authorization endpoint: a sign-in form (GET); its answer (POST) checks the password and returns the browser
        /// to redirect_uri with a code (redeemed at the token endpoint) and/or an id token (implicit), and the state.
        /// </summary>
        private static async Task<IResult> Authorize(CloudDirectory directory, string tenant, bool v2, HttpRequest request)
        {
            var values = (request.HasFormContentType ? (IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>>)await request.ReadFormAsync() : request.Query)
                .ToDictionary(p => p.Key, p => (string)p.Value);
            string Value(string name) => values.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value) ? value : null;
            var tenantId = TenantId(directory, tenant);
            var app = directory.App(Value("client_id"));
            var responseType = (Value("response_type") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Any redirect_uri is accepted here, unlike Azure AD, which rejects one that is not
            // registered for the app (AADSTS50011).
            if (tenantId == null || app == null || Value("redirect_uri") == null || responseType.Length == 0 || responseType.Except(new[] { "code", "id_token" }).Any())
            {
                return Page("Sign-in request not valid", "<p>AADSTS900144: unknown tenant or client_id, or no redirect_uri or valid response_type.</p>", 400);
            }
            var user = directory.User(Value("username") ?? string.Empty);
            if (request.Method != "POST" || user == null || user.Password != Value("password"))
            {
                var fields = string.Concat(values.Where(p => p.Key != "username" && p.Key != "password")
                    .Select(p => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(p.Key)}\" value=\"{WebUtility.HtmlEncode(p.Value)}\">"));
                var error = request.Method == "POST" ? "<p class=\"error\">Your account or password is incorrect.</p>" : string.Empty;
                return Page("Sign in", $@"<p>Sign in to {WebUtility.HtmlEncode(app.Name)} ({WebUtility.HtmlEncode(directory.Tenant.Name)})</p>{error}
<form method=""post"">{fields}
<p><label>User name <input name=""username"" value=""{WebUtility.HtmlEncode(Value("username") ?? Value("login_hint") ?? string.Empty)}""></label></p>
<p><label>Password <input name=""password"" type=""password""></label></p>
<p><button type=""submit"">Sign in</button></p>
</form>", 200);
            }
            var answer = new Dictionary<string, string>();
            if (responseType.Contains("code"))
            {
                answer["code"] = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
                Codes[answer["code"]] = new Grant(app.ClientId, Value("redirect_uri"), Value("code_challenge"), Value("code_challenge_method"), Value("nonce"), user.Id, Value("resource"), Value("scope"));
            }
            if (responseType.Contains("id_token"))
            {
                answer["id_token"] = IdToken(directory, tenantId, v2, app, user, Value("nonce"));
            }
            if (Value("state") != null)
            {
                answer["state"] = Value("state");
            }
            answer["session_state"] = Guid.NewGuid().ToString();
            var mode = Value("response_mode") ?? (responseType.SequenceEqual(new[] { "code" }) ? "query" : "fragment");
            if (mode == "form_post")
            {
                var fields = string.Concat(answer.Select(p => $"<input type=\"hidden\" name=\"{p.Key}\" value=\"{WebUtility.HtmlEncode(p.Value)}\">"));
                return Page("Working...", $@"<form method=""post"" action=""{WebUtility.HtmlEncode(Value("redirect_uri"))}"">{fields}<noscript><button type=""submit"">Continue</button></noscript></form>
<script>document.forms[0].submit();</script>", 200);
            }
            var query = string.Join("&", answer.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
            return Results.Redirect(Value("redirect_uri") + (mode == "fragment" ? "#" : Value("redirect_uri").Contains('?') ? "&" : "?") + query);
        }

        /// <summary>The end-session endpoint: the stand-in keeps no session of its own, so it only returns the browser.</summary>
        private static IResult SignOut(string postLogoutRedirectUri) => postLogoutRedirectUri == null
            ? Page("Signed out", "<p>You signed out of your account.</p>", 200)
            : Results.Redirect(postLogoutRedirectUri);

        private static IResult Page(string title, string body, int status) => Results.Content(
            $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>\n{body}\n</body></html>", "text/html; charset=utf-8", Encoding.UTF8, status);
    }
}
