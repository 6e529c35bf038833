/*
 * Broadcasts agent presence changes to every connected PresenceHub client through the global hub
 * context, because the static caller runs outside any hub invocation.
 */
using System;
using System.Reflection;
using log4net;
using Newtonsoft.Json;
using DataLayer;
using Chime.Enums;
using Chime.IPC;
using Chime.IPC.Messages;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace ChimeSH.Hubs
{
    [HubName("PresenceHub")]
    public class PresenceHub : Hub
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static IHubContext HubContext
        {
            get { return GlobalHost.ConnectionManager.GetHubContext<PresenceHub>(); }
        }

        public static void AgentPresenceUpdate(string uri, PresenceAvailability state)
        {
            try
            {
                // Each client receives the URI, the state's enum name and its integer value.
                // Exceptions are logged and swallowed.
                HubContext.Clients.All.PresenceUpdate(new { uri, state = state.ToString(), id = (int)state });
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }
    }
}
