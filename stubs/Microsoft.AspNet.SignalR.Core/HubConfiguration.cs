// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
namespace Microsoft.AspNet.SignalR
{
    public class HubConfiguration
    {
        /// <summary>GET answers are wrapped in the function named by the callback query parameter.</summary>
        public bool EnableJSONP { get; set; }

        /// <summary>Hub errors carry the exception message instead of a generic one.</summary>
        public bool EnableDetailedErrors { get; set; }

        /// <summary>Serves the generated jQuery hub proxies at /hubs.</summary>
        public bool EnableJavaScriptProxies { get; set; } = true;
    }
}
