// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Security.OpenIdConnect;

namespace Microsoft.Owin.Security.Notifications
{
    public class TokenResponseReceivedNotification : BaseNotification<OpenIdConnectAuthenticationOptions>
    {
        public TokenResponseReceivedNotification(IOwinContext context, OpenIdConnectAuthenticationOptions options)
            : base(context, options)
        {
        }

        public OpenIdConnectMessage ProtocolMessage { get; set; }

        public OpenIdConnectMessage TokenEndpointResponse { get; set; }
    }
}
