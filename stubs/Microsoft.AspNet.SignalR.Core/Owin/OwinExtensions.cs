// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace Owin
{
    public static class OwinExtensions
    {
        /// <summary>Serves the hubs on this branch's path (negotiate, connect, reconnect, start, poll, send, abort, ping, hubs).</summary>
        public static void RunSignalR(this IAppBuilder builder, HubConfiguration configuration)
        {
            builder.Use(typeof(HubDispatcherMiddleware), configuration);
        }
    }
}
