// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Security.Notifications;

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationNotifications
    {
        public Func<RedirectToIdentityProviderNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> RedirectToIdentityProvider { get; set; } = n => Task.FromResult(0);

        public Func<AuthorizationCodeReceivedNotification, Task> AuthorizationCodeReceived { get; set; } = n => Task.FromResult(0);

        public Func<TokenResponseReceivedNotification, Task> TokenResponseReceived { get; set; } = n => Task.FromResult(0);

        public Func<SecurityTokenValidatedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> SecurityTokenValidated { get; set; } = n => Task.FromResult(0);

        public Func<AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> AuthenticationFailed { get; set; } = n => Task.FromResult(0);
    }
}
