/*
 * Holds an in-memory registry of experts as a lazily created singleton over EngineData.Instance,
 * filled from the active experts when it is constructed. Two concurrent maps index the same expert
 * objects: one by lowercased URI and one by ID. AddOrUpdate matches experts by ID, updates an
 * existing instance in place and re-keys the URI map when the URI changes. UpdatePool first
 * removes archived URIs and then adds or updates the active experts. PopulateExpertPoolOnStartUp
 * starts the daily ChatsToday reset, Running reports whether it is active, and ShutDown stops it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Chime.DirectoryServices;
using Chime.Enums;
using Chime.Utils.ConsoleTables;
using DataLayer;
using log4net;
using DataLayer.DTOs;
using QueueBot.Interfaces;

namespace QueueBot.Core
{
    public class ExpertPool : IExpertPool, IEnumerable<IExpert>
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so the constructor runs once, on the
        /// first read of Instance.
        /// </summary>
        private static readonly Lazy<ExpertPool> Lazy = new Lazy<ExpertPool>(() => new ExpertPool(EngineData.Instance));
        
        private readonly IExpertPoolData _engineData;
        private readonly ConcurrentDictionary<string, IExpert> _expertList = new ConcurrentDictionary<string, IExpert>();
        private readonly ConcurrentDictionary<int, IExpert> _expertsById = new ConcurrentDictionary<int, IExpert>();
        private ChatsPerDayResetter _chatCountResetter;

        public static ExpertPool Instance => Lazy.Value;
        
        /// <summary>
        /// The data source is a parameter so that a different IExpertPoolData can be supplied. Any
        /// exception is logged and swallowed, which can leave the pool empty or partly filled
        /// instead of making Instance fail.
        /// </summary>
        internal ExpertPool(IExpertPoolData engineData)
        {
            try
            {
                _engineData = engineData;

                List<ExpertRecord> experts = _engineData.GetActiveExperts();
                StringBuilder messages = new StringBuilder("\r\n");

                messages.AppendLine("Populating ExpertPool on startup");
                messages.Append($"There are {experts.Count} experts defined in the directory\n");

                var table = new ConsoleTable("ID", "URI", "Name", "Status");
                foreach (var expert in experts)
                {
                    AddOrUpdate(new Expert(expert), table);
                }

                messages.AppendLine(table.ToMinimalString());

                Log.Debug(messages.ToString());
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        public void PopulateExpertPoolOnStartUp()
        {
            // Only the reset timer is started here; the experts were already loaded in the
            // constructor.
            _chatCountResetter = new ChatsPerDayResetter(this);
        }

        public bool Running => _chatCountResetter != null;

        public void ShutDown()
        {
            _chatCountResetter?.Dispose();
            _chatCountResetter = null;
        }

        public void UpdatePool()
        {
            StringBuilder logMessages = new StringBuilder("\n");
            logMessages.AppendLine("Updating ExpertPool");
            //Remove archived experts
            foreach (string uri in _engineData.ArchivedExpertUris())
            {
                try
                {
                    // Removal runs before adding, so a URI that is both archived and still active
                    // ends up present in the pool.
                    Remove(uri, logMessages);
                }
                catch (ArgumentNullException ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }
            }
            
            //Add new active experts and record the updates
            var table = new ConsoleTable("ID","URI", "Name", "Status");
            foreach (var expertFromDb in _engineData.GetActiveExperts())
            {
                try
                {
                    AddOrUpdate(new Expert(expertFromDb), table);
                }
                catch (ArgumentNullException ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }
            }

            logMessages.AppendLine(table.ToMinimalString());
            Log.Debug(logMessages.ToString());
        }

        private bool Contains(string uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            // Keys are stored lowercased, so every lookup lowercases its input first.
            uri = uri.ToLowerInvariant();
            return _expertList.ContainsKey(uri);
        }

        public IExpert Get(string uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            uri = uri.ToLowerInvariant();

            _expertList.TryGetValue(uri, out IExpert expert);
            return expert;
        }

        public IExpert Get(SipUri sipUri)
        {
            return Get(sipUri.ToString());
        }

        public IExpert GetByLoginName(string expertName)
        {
            // This is a linear, case-insensitive scan. Experts with a null LoginName never match,
            // and if several match, the one returned depends on enumeration order.
            return _expertList.Values.FirstOrDefault(e => 
                (e.LoginName?.Equals(expertName, StringComparison.InvariantCultureIgnoreCase) ?? false));
        }

        public IExpert Get(int expertID)
        {
            if (_expertsById.TryGetValue(expertID, out IExpert expert))
                return expert;

            return null;
        }

        private void Remove(string uri, StringBuilder logAccumulator)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            uri = uri.ToLowerInvariant();

            if (!Contains(uri))
                return;


            if (_expertList.TryRemove(uri, out IExpert expert))
            {
                // The expert object that was removed supplies its ID, which keeps the ID map in
                // step with the URI map.
                _expertsById.TryRemove(expert.ID, out _);
                logAccumulator.Append("\tRemoved expert " + uri + " from ExpertPool\n");
            }
            else
            {
                logAccumulator.Append("\tUnable to remove expert " + uri + " from ExpertPool\n");
            }
        }

        private void AddOrUpdate(IExpert newExpert, ConsoleTable table)
        {
            if (newExpert == null)
                throw new ArgumentNullException(nameof(newExpert));

            string newUri = newExpert.Uri.ToLowerInvariant();

            //if expert exists, update
            IExpert existingExpert = Get(newExpert.ID);

            if (existingExpert != null)
            {
                var oldUri = existingExpert.Uri.ToLowerInvariant();
                // The comparison ignores case. For example, "sip:A@x" to "sip:a@x" keeps the key,
                // but "sip:a@x" to "sip:b@x" moves the entry to the new key.
                var updateKey = !string.Equals(existingExpert.Uri, newUri, StringComparison.InvariantCultureIgnoreCase);

                table.AddRow(newExpert.ID, newExpert.Uri, newExpert.ExpertDN, "Updating existing record");
                // The instance already held in both maps is updated and kept, so the ID map needs
                // no change; the newly built Expert is discarded.
                existingExpert.Update(newExpert);
                if (updateKey)
                {
                    _expertList.TryRemove(oldUri, out _);
                    _expertList[newUri] = existingExpert;
                }
            }
            else
            {
                // Indexer assignment overwrites any expert already stored under this URI, even if
                // it has a different ID.
                _expertList[newUri] = newExpert;
                _expertsById[newExpert.ID] = newExpert;
                table.AddRow(newExpert.ID, newExpert.Uri, newExpert.ExpertDN, "Added");
            }
        }


        public IEnumerable<string> GetExpertUris()
        {
            return _expertList.Keys.ToList();
        }

        /// <summary>
        /// For each expert, only the first active session with this ID is handled. It passes
        /// TimeoutTransfer, a reason that ActiveChatTracker.Update handles by removing the session.
        /// </summary>
        public void ClearAllForSession(int sessionID, Action<ExpertConcurrentSeekerChangedEventArgs> onSeekerCountChanged)
        {
            foreach (var expert in _expertList.Values)
            {
                var activeSession = expert.ActiveSessions.FirstOrDefault(s => s.SessionID == sessionID);
                if (activeSession != null)
                {
                    Log.Debug(
                        $"Removing agent {expert.Uri} from chat session {activeSession.SessionID} because {ConcurrentChatChangeReason.TimeoutTransfer}");
                    expert.IncrementCurrentSeekerCount(onSeekerCountChanged, activeSession.QueueID, activeSession.SessionID, ConcurrentChatChangeReason.TimeoutTransfer);
                }
            }
        }

        public IEnumerator<IExpert> GetEnumerator()
        {
            // Enumerating ConcurrentDictionary values is allowed while other threads modify it,
            // but the results are not a fixed snapshot; ChatsPerDayResetter relies on this
            // enumeration.
            return _expertList.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void QueueDead(int queueID)
        {
            Log.Debug($"Removing all active chats in queue {queueID} for agents");
            foreach (var expert in _expertList.Values)
            {
                expert.RemoveAllChatsWithQueue(queueID);
            }
        }
    }
}
