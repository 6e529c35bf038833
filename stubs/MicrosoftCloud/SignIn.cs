// Stand-in for Microsoft's cloud: Azure AD sign-in (OpenID Connect metadata, authorization, token and end-session
// endpoints) for the tenant and app registrations in directory.json.
namespace MicrosoftCloud
{
    public static class SignIn
    {
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        public static void Map(WebApplication app, CloudDirectory directory)
        {
            app.MapGet("/{tenant}/.well-known/openid-configuration", (string tenant) => Configuration(directory, tenant, false));
            app.MapGet("/{tenant}/v2.0/.well-known/openid-configuration", (string tenant) => Configuration(directory, tenant, true));
            app.MapGet("/{tenant}/discovery/keys", () => Results.Json(Tokens.KeySet()));
            app.MapGet("/{tenant}/discovery/v2.0/keys", () => Results.Json(Tokens.KeySet()));
            app.MapPost("/{tenant}/oauth2/token", (string tenant, HttpRequest request) => Token(directory, tenant, false, request));
            app.MapPost("/{tenant}/oauth2/v2.0/token", (string tenant, HttpRequest request) => Token(directory, tenant, true, request));
        }

        /// <summary>The tenant id a path's tenant segment names (its id, its name, common, organizations), or null.</summary>
        private static string TenantId(CloudDirectory directory, string tenant) =>
            new[] { directory.Tenant.Id, directory.Tenant.Name, "common", "organizations", "botframework.com" }.Contains(tenant, StringComparer.OrdinalIgnoreCase)
                ? (tenant == "botframework.com" ? tenant : directory.Tenant.Id)
                : null;

        private static string Issuer(CloudDirectory directory, string tenantId, bool v2) => directory.BaseUrl + "/" + tenantId + (v2 ? "/v2.0" : "/");

        private static IResult Configuration(CloudDirectory directory, string tenant, bool v2)
        {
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
                ["response_types_supported"] = new[] { "code", "id_token", "code id_token", "id_token token" },
                ["response_modes_supported"] = new[] { "query", "fragment", "form_post" },
                ["subject_types_supported"] = new[] { "pairwise" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["token_endpoint_auth_methods_supported"] = new[] { "client_secret_post", "client_secret_basic" },
                ["scopes_supported"] = new[] { "openid", "profile", "email", "offline_access" },
                ["claims_supported"] = new[] { "sub", "iss", "aud", "exp", "iat", "nbf", "nonce", "name", "preferred_username", "upn", "unique_name", "oid", "tid", "email" },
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
                .FirstOrDefault(s => !new[] { "openid", "profile", "email", "offline_access" }.Contains(s));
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
            string clientId = form["client_id"], secret = form["client_secret"];
            var basic = request.Headers.Authorization.ToString();
            if (basic.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                var pair = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(basic.Substring(6).Trim())).Split(':', 2);
                clientId = Uri.UnescapeDataString(pair[0]);
                secret = Uri.UnescapeDataString(pair[1]);
            }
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
                    var audience = Audience(form["resource"], form["scope"]);
                    var claims = new Dictionary<string, object> { ["tid"] = tenantId, ["appid"] = app.ClientId, ["azp"] = app.ClientId, ["idtyp"] = "app", ["ver"] = v2 ? "2.0" : "1.0" };
                    return Results.Json(new
                    {
                        token_type = "Bearer",
                        expires_in = (int)TokenLifetime.TotalSeconds,
                        ext_expires_in = (int)TokenLifetime.TotalSeconds,
                        access_token = Tokens.Issue(issuer, audience, claims, TokenLifetime),
                    });
                default:
                    return Error("unsupported_grant_type", "AADSTS70003: The grant type '" + form["grant_type"] + "' is not supported.");
            }
        }
    }
}
