// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using Microsoft.AspNet.SignalR.Configuration;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR
{
    public static class GlobalHost
    {
        private static readonly HubConnectionManager Manager = new HubConnectionManager();

        public static IConnectionManager ConnectionManager => Manager;

        public static IConfigurationManager Configuration => Manager.Configuration;
    }
}
