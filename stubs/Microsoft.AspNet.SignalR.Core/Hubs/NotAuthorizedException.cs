// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using System;

namespace Microsoft.AspNet.SignalR.Hubs
{
    [Serializable]
    public class NotAuthorizedException : Exception
    {
        public NotAuthorizedException(string message)
            : base(message)
        {
        }
    }
}
