// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Security.OpenIdConnect;

namespace Microsoft.Owin.Security.Notifications
{
    public class AuthorizationCodeReceivedNotification : BaseNotification<OpenIdConnectAuthenticationOptions>
    {
        public AuthorizationCodeReceivedNotification(IOwinContext context, OpenIdConnectAuthenticationOptions options)
            : base(context, options)
        {
        }

        public string Code { get; set; }

        public AuthenticationTicket AuthenticationTicket { get; set; }

        public OpenIdConnectMessage ProtocolMessage { get; set; }

        public OpenIdConnectMessage TokenEndpointRequest { get; set; }
    }
}
