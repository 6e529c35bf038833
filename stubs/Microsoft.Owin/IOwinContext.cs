// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System.Collections.Generic;
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        OwinRequest Request { get; }

        OwinResponse Response { get; }

        IAuthenticationManager Authentication { get; }

        IDictionary<string, object> Environment { get; }
    }
}
