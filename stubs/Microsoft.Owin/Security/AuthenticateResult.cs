// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System.Security.Claims;

namespace Microsoft.Owin.Security
{
    public class AuthenticateResult
    {
        public AuthenticateResult(ClaimsIdentity identity, AuthenticationProperties properties, AuthenticationDescription description)
        {
            Identity = identity;
            Properties = properties;
            Description = description;
        }

        public ClaimsIdentity Identity { get; }

        public AuthenticationProperties Properties { get; }

        public AuthenticationDescription Description { get; }
    }
}
