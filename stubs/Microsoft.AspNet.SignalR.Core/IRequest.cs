// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using System;
using System.Security.Principal;

namespace Microsoft.AspNet.SignalR
{
    public interface IRequest
    {
        Uri Url { get; }

        INameValueCollection QueryString { get; }

        INameValueCollection Headers { get; }

        IPrincipal User { get; }
    }
}
