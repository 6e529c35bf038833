// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; }

        public AuthenticationProperties Properties { get; }
    }
}
