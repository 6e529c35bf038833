/*
 * Keeps two maps keyed by virtual agent ID, one of live agent objects and one of their properties.
 * AddVA fills both and checks each map for duplicates on its own, so an ID can end up in one map
 * but not the other. Lookups that miss log an error and dump both maps. Unload awaits each agent's
 * UnLoad in turn under a per-ID timeout, then empties both maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Chime.Settings;
using log4net;
using QueueBot.Base;

namespace QueueBot.VirtualAgents
{
    public class VirtualAgentRegistry
    {
        //This contains all loaded VirtualAgents.
        private readonly Dictionary<int, IVirtualAgent> _loadedIVirtualAgents = new Dictionary<int, IVirtualAgent>();
        public Dictionary<int, VirtualAgentProps> LoadedVirtualAgents { get; } = new Dictionary<int, VirtualAgentProps>();
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public bool TryGetVA(int virtualAgentId, out IVirtualAgent virtualAgent, string context = null)
        {
            if (_loadedIVirtualAgents.TryGetValue(virtualAgentId, out virtualAgent)) return true;
            // A null context just leaves the message without a prefix.
            Log.ErrorFormat("{0} No loaded virtual agent with ID {1}", context, virtualAgentId);
            LogLoadedVirtualAgents();
            return false;
        }
        public bool TryGetVAProperties(int virtualAgentId, out VirtualAgentProps props, string context = null)
        {
            if (LoadedVirtualAgents.TryGetValue(virtualAgentId, out props)) return true;
            Log.ErrorFormat("{0} No loaded virtual agent with ID {1}", context, virtualAgentId);
            LogLoadedVirtualAgents();
            return false;
        }

        public string GetVirtualAgentName(int vaId)
        {
            // Falls back to the ID as text, e.g. 42 gives "42", when no properties are loaded for
            // it.
            var vaName = vaId.ToString();
            if (LoadedVirtualAgents.TryGetValue(vaId, out VirtualAgentProps vaProps))
                vaName = vaProps.Name;
            return vaName;
        }

        private void LogLoadedVirtualAgents()
        {
            // Builds one tab-indented CRLF-terminated line per entry, so an empty map logs only
            // the brackets.
            Log.Info("Loaded virtual agents: [\r\n" + _loadedIVirtualAgents.Aggregate(string.Empty, (s, pair) => s + $"\tID: {pair.Key} Type={pair.Value.GetType().Name}\r\n") + $"\r\n]");
            Log.Info("Loaded virtual agent properties: [\r\n" + LoadedVirtualAgents.Aggregate(string.Empty, (s, pair) => s + $"\tID: {pair.Key} Info={pair.Value.ToString()}\r\n") + $"\r\n]");
        }

        public void AddVA(int vaId, IVirtualAgent virtualAgent, VirtualAgentProps virtualAgentProps)
        {
            // On a duplicate ID the first agent stays; the new object is neither stored nor later
            // unloaded.
            if (_loadedIVirtualAgents.ContainsKey(vaId))
                Log.ErrorFormat("A virtual agent object with id {0} has already been loaded.", vaId);
            else _loadedIVirtualAgents.Add(vaId, virtualAgent);

            // Duplicate properties are likewise dropped, and both file names are logged so the
            // clash can be traced.
            if (LoadedVirtualAgents.TryGetValue(vaId, out VirtualAgentProps oldVaProps))
                Log.ErrorFormat("Trying to load virtual agent, but another virtual agent with the same id {0} has already been loaded." +
                                "\r\nName: {1}, Version: {2}.\r\nPre-existing VA file name: {3}, new VA file name: {4}",
                    vaId, oldVaProps.Name, oldVaProps.Version, oldVaProps.FileName, virtualAgentProps.FileName);
            else LoadedVirtualAgents.Add(vaId, virtualAgentProps);
        }

        public async Task Unload()
        {
            foreach (var kvp in _loadedIVirtualAgents)
            {
                try
                {
                    int unloadTimeout = VATimeoutHelpers.GetVirtualAgentTimeout(kvp.Key);
                    // Awaiting inside the loop unloads agents one at a time, so a slow agent
                    // delays the rest by up to its own timeout.
                    bool success = await
                        VATimeoutHelpers.RunTimedOperation(() => { kvp.Value.UnLoad(); }, unloadTimeout);
                    if(!success)
                        Log.ErrorFormat("Failed to unload virtual agent with ID {0} within timeout of {1} ms",
                            kvp.Key, unloadTimeout);
                    else Log.DebugFormat("Unloaded virtual agent with ID {0}", kvp.Key);
                }
                catch (Exception ex)
                {
                    // Catching per agent lets the remaining agents still be unloaded.
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }
            }
            // Both maps are cleared even for agents that timed out or threw.
            _loadedIVirtualAgents.Clear();
            LoadedVirtualAgents.Clear();
        }
    }
}
