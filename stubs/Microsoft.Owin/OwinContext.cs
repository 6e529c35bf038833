// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System.Collections.Generic;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    /// <summary>A typed view over an OWIN environment dictionary.</summary>
    public class OwinContext : IOwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
            Request = new OwinRequest(environment);
            Response = new OwinResponse(environment);
            Authentication = new AuthenticationManager(environment);
        }

        public OwinRequest Request { get; }

        public OwinResponse Response { get; }

        public IAuthenticationManager Authentication { get; }

        public IDictionary<string, object> Environment { get; }
    }
}
