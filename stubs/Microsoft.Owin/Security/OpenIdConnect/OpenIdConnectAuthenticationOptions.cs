// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using Microsoft.IdentityModel.Tokens;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationOptions : AuthenticationOptions
    {
        public OpenIdConnectAuthenticationOptions()
            : base(OpenIdConnectAuthenticationDefaults.AuthenticationType)
        {
        }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        /// <summary>The provider's endpoints and keys are read from {Authority}/.well-known/openid-configuration.</summary>
        public string Authority { get; set; }

        /// <summary>Also the callback: the provider's answer is taken on this URL's path.</summary>
        public string RedirectUri { get; set; }

        public string PostLogoutRedirectUri { get; set; }

        public string Resource { get; set; }

        public string ResponseType { get; set; } = "code id_token";

        public string ResponseMode { get; set; } = "form_post";

        public string Scope { get; set; } = "openid profile";

        public string SignInAsAuthenticationType { get; set; }

        public TokenValidationParameters TokenValidationParameters { get; set; } = new TokenValidationParameters();

        public bool RequireHttpsMetadata { get; set; } = true;

        public bool UseTokenLifetime { get; set; } = true;

        public bool RedeemCode { get; set; }

        public bool SaveTokens { get; set; }

        public bool UsePkce { get; set; } = true;

        public OpenIdConnectAuthenticationNotifications Notifications { get; set; } = new OpenIdConnectAuthenticationNotifications();
    }
}
