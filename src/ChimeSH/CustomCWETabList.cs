/*
 * Keeps a process-wide map from a session GUID string to that session's list of context window
 * tabs. Tabs arrive through the OnNewContextWindowTabs event handler, which stores them via
 * SetCustomTabs, replacing any earlier list for the same session. GetCustomTabs returns the stored
 * list itself, or a new empty list when none is stored. RemoveCustomTabs drops the session's
 * entry.
 */
using log4net;
using QueueBot.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace ChimeSH
{
    public static class CustomCWETabList
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The lists are stored by reference, so a caller that changes a list returned by
        /// GetCustomTabs changes the stored one.
        /// </summary>
        private static readonly ConcurrentDictionary<String, List<ContextWindowTab>> SessionCustomTabs = new ConcurrentDictionary<String, List<ContextWindowTab>>();

        /// <summary>
        /// Stores the custom tabs table so sessions can setup their CWE
        /// </summary>
        /// <param name="sessionGuid"></param>
        /// <param name="customTabs"></param>
        public static void SetCustomTabs(String sessionGuid, List<ContextWindowTab> customTabs)
        {
            // Both branches store the list; this check only decides whether an overwrite is logged
            // as a warning.
            if (!SessionCustomTabs.ContainsKey(sessionGuid))
            {
                SessionCustomTabs[sessionGuid] = customTabs;
                return;
            }

            Log.Warn($"Overwriting value, SessionCustomTabs already contains the key sessionId: {sessionGuid}");
            SessionCustomTabs[sessionGuid] = customTabs;
        }

        public static void RemoveCustomTabs(String sessionGuid)
        {
            try
            {
                // On an absent key TryRemove returns false and changes nothing; a null key throws
                // ArgumentNullException, which is logged and swallowed.
                SessionCustomTabs.TryRemove(sessionGuid, out var t);
            }
            catch (ArgumentNullException ane)
            {
                Log.Error($"Exception in {ane.TargetSite.Name}", ane);
            }
        }

        public static List<ContextWindowTab> GetCustomTabs(String sessionGuid)
        {
            // An unknown session gets a fresh empty list rather than null, so callers can iterate
            // without a check; that list is not stored, so anything added to it is lost.
            if (!SessionCustomTabs.ContainsKey(sessionGuid))
            {
                return new List<ContextWindowTab>();
            }

            try
            {
                return SessionCustomTabs[sessionGuid];
            }
            catch (ArgumentNullException ane)
            {
                Log.Error($"Exception in {ane.TargetSite.Name}", ane);
            }

            return new List<ContextWindowTab>();
        }

        internal static void OnNewContextWindowTabs(Object sender, NewContextWindowTabsArgs e)
        {
            SetCustomTabs(e.SessionGuid, e.CustomTabs);
        }
    }
}
