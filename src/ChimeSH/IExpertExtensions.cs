/*
 * Moves an agent to a new presence state, first announcing it over the IPC pipes when broadcast is
 * true. Nothing happens when the agent already has the requested presence, and any exception is
 * logged, not thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using Chime.Enums;
using Chime.IPC;
using log4net;
using QueueBot;
using QueueBot.Interfaces;

namespace ChimeSH
{
    public static class IExpertExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal static void SetPresenceForAgent(this IExpert agent, PresenceAvailability presence, bool broadcast = true)
        {
            try
            {
                if (agent.PresenceState != presence)
                {
                    // The broadcast goes out before the local change, so if ChangePresence throws,
                    // the announced state has already been sent.
                    if (broadcast)
                        IpcPipes.Instance.SetPresenceForAgent(agent.Uri, presence);
                    agent.ChangePresence(presenceState: presence);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

    }
}
