using System;

namespace QueueBot.VirtualAgents
{
    public static class CustomTabExtensions
    {
        /// <summary>
        /// Prefixes the tab's URL with https:// when it has no scheme.
        /// </summary>
        public static void EnsureHasProtocol(this CustomTab tab)
        {
            if (!string.IsNullOrEmpty(tab.URL) && !tab.URL.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !tab.URL.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                tab.URL = "https://" + tab.URL;
            }
        }
    }
}
