using Chime.Enums;
using DataLayer.DTOs.Alert;
using QueueBot.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QueueBot.Base
{
    /// <summary>
    /// Manager that handles sign-in and sign-out of Alias Dispatchers for a queue listener
    /// </summary>
    /// <typeparam name="TEndpoint"></typeparam>
    /// <typeparam name="TQueueListener"></typeparam>
    public abstract class AliasDispatcherManagerBase<TEndpoint, TQueueListener> : IAliasDispatcherManager<TEndpoint>
        where TEndpoint : class
        where TQueueListener : IQueueListener
    {
        /// <summary>
        /// Sign in alias dispatcher endpoint and register event handlers for it
        /// </summary>
        /// <param name="cred"></param>
        /// <returns></returns>
        public abstract Task<TEndpoint> SignInAliasDispatcher(QueueLoginCredentials cred);

        /// <summary>
        /// Sign in alias endpoints and register event handlers for them
        /// </summary>
        /// <returns></returns>
        public abstract Task SignInAllAliasDispatchers();

        /// <summary>
        /// Shuts down an alias endpoint
        /// </summary>
        public abstract Task ShutdownAlias(TEndpoint endpoint);

        /// <summary>
        /// Sets the availability of an alias endpoint
        /// </summary>
        /// <returns>Task completion</returns>
        public abstract Task SetAvailability(bool online, TEndpoint endpoint);

        /// <summary>
        /// Put up or take down status message personal note
        /// </summary>
        /// <param name="noteText"></param>
        /// <returns></returns>
        public abstract Task SetPersonalNote(string noteText);

        /// <summary>
        /// Gets the status of an alias' endpoint
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public abstract AliasDispatcherHealth GetStatus(SipUri uri);

        /// <summary>
        /// Supplies the credential list and the queue that every alias operation here reads from
        /// and updates.
        /// </summary>
        protected TQueueListener Listener { get; }

        /// <summary>
        /// Running endpoints keyed by alias URI. An alias is treated as running only while its URI
        /// is a key here.
        /// </summary>
        protected ConcurrentDictionary<SipUri, TEndpoint> AdditionalEndpoints { get; } = new ConcurrentDictionary<SipUri, TEndpoint>();

        /// <summary>
        /// Filled only through PushError. GetStatus falls back to it for an alias that has no
        /// running endpoint.
        /// </summary>
        private ConcurrentDictionary<SipUri, AliasDispatcherHealth> ErroredEndpoints { get; } = new ConcurrentDictionary<SipUri, AliasDispatcherHealth>();

        protected AliasRestartManager AliasRestartManager { get; } = new AliasRestartManager();

        protected AliasDispatcherManagerBase(TQueueListener listener)
        {
            Listener = listener;
        }

        /// <summary>
        /// Given a queueUri, tries to get an endpoint instance from the AdditionalEndpoints dictionary
        /// </summary>
        /// <param name="queueUri"></param>
        /// <returns>Endpoint instance for alias if alias is running in the manager - otherwise, null</returns>
        public TEndpoint TryGetEndpoint(SipUri queueUri)
        {
            if (AdditionalEndpoints.TryGetValue(queueUri, out var endpoint))
            {
                return endpoint;
            }

            return null;
        }

        public event EventHandler<AliasStateEventArgs> AliasStateChanged;

        protected void OnAliasStateChanged()
        {
            //Find any aliases that are starting, and mark them as Connecting
            var status = GetStatus().ToList();
            // The list is materialized, so the state changes below land in the same objects the
            // event carries.
            foreach (var s in status)
            {
                // Only an alias in the Starting state is shown as Connecting. ScheduledForRestart
                // leaves the reported state unchanged.
                if (AliasRestartManager.IsStarting(s.URI) && s.State == AliasState.Offline)
                {
                    s.State = AliasState.Connecting;
                    s.Details = "Endpoint is connecting";
                }
            }

            AliasStateChanged?.Invoke(this, new AliasStateEventArgs()
            {
                QueueId = Listener.Queue.ID,
                DispatcherStatus = status,
            });
        }

        public async Task ShutdownAllAliases()
        {
            // Shutdowns run one at a time. If one throws, the rest are not shut down and Clear is
            // not reached.
            foreach (var kvp in AdditionalEndpoints)
            {
                await ShutdownAlias(kvp.Value);
            }

            AdditionalEndpoints.Clear();
        }

        public async Task Update()
        {
            // The keys are copied first because the loop removes entries from the dictionary it
            // walks.
            var runningAliases = AdditionalEndpoints.Keys.ToList();
            foreach (var aliasUri in runningAliases)
            {
                if (Listener.AliasCreds.All(c => aliasUri != c.Uri))
                {
                    // A URI is shut down only by the caller whose TryRemove succeeds, so a
                    // concurrent removal cannot shut it down twice.
                    if (AdditionalEndpoints.TryRemove(aliasUri, out var endpoint))
                    {
                        // Sessions on the alias are disconnected before its endpoint goes away.
                        await Listener.Queue.SessionList.DisconnectAllSessionsForEndpoint(aliasUri);
                        await ShutdownAlias(endpoint);
                    }
                }
            }

            // The keys are read again so that aliases removed above are signed in anew if their
            // credentials are still configured.
            runningAliases = AdditionalEndpoints.Keys.ToList();
            foreach (var cred in Listener.AliasCreds)
            {
                if (runningAliases.All(a => a != cred.Uri))
                {
                    var endpoint = await SignInAliasDispatcher(cred);
                    if (endpoint != null) //Allow retry here on next update if sign in failed
                    {
                        AdditionalEndpoints.TryAdd(cred.Uri, endpoint);
                    }
                }
            }

            // Availability is recomputed only after the set of endpoints has settled, and
            // listeners are told afterwards.
            Listener.Queue.UpdateQueueAvailability();
            OnAliasStateChanged();
        }

        /// <summary>
        /// Order: mark scheduled, take offline, shut down, sign in again, store. If sign-in fails,
        /// the URI stays out of AdditionalEndpoints, so a later Update signs it in again.
        /// </summary>
        public async Task RestartAlias(SipUri uri)
        {
            try
            {
                //Find the appropriate credential config for the current Alias to Restart
                var cred = Listener.AliasCreds.FirstOrDefault(c => c.Uri == uri);
                // An unknown URI throws. The finally block still raises the state event.
                if (cred == null)
                {
                    throw new ArgumentException($"{uri} is not a registered alias dispatcher for queue {Listener.Queue.QueueName}");
                }

                //Schedule this alias endpoint to restart
                AliasRestartManager.ScheduleRestart(uri);

                //Setting the alias availability to false.
                if (AdditionalEndpoints.TryRemove(uri, out var endpoint) && endpoint != null)
                {
                    // The alias is marked unavailable before shutdown so the queue stops counting
                    // it.
                    await SetAvailability(false, endpoint);
                    //Shut down the endpoint
                    await ShutdownAlias(endpoint);
                }

                //Re-sign the alias back in
                endpoint = await SignInAliasDispatcher(cred);
                // The indexer overwrites any endpoint stored for this URI since the TryRemove
                // above.
                AdditionalEndpoints[uri] = endpoint ?? throw new InvalidOperationException("Unable to sign in alias dispatcher");

                //Set the queue online or offline based on other alias' available status flags
                Listener.Queue.UpdateQueueAvailability();
            }
            finally
            {
                // Raised on both success and failure, so listeners see the outcome either way.
                OnAliasStateChanged();
            }
        }

        /// <summary>
        /// Returns one entry per configured credential, in credential order. A running endpoint
        /// wins over a stored error, and an alias that is neither gets NotFound. Running aliases
        /// with no credential are not listed.
        /// </summary>
        public IEnumerable<AliasDispatcherHealth> GetStatus()
        {
            var aliases = Listener.AliasCreds.Select(c => c.Uri).ToList();
            var result = new List<AliasDispatcherHealth>();
            foreach (var sipUri in aliases)
            {
                if (AdditionalEndpoints.TryGetValue(sipUri, out _))
                {
                    result.Add(GetStatus(sipUri));
                }
                else if (ErroredEndpoints.TryGetValue(sipUri, out var status)) //Represent any exceptionally failing endpoints
                {
                    result.Add(status);
                }
                else //Not found
                {
                    result.Add(AliasDispatcherHealth.NotFound(sipUri));
                }
            }

            return result;
        }

        /// <summary>
        /// Represent an alias endpoint that is errored.
        /// Call this in the derived class so that GetStatus reports the errored state
        /// </summary>
        /// <param name="alias"></param>
        /// <param name="status"></param>
        protected void PushError(SipUri alias, AliasDispatcherHealth status)
        {
            // Keeps only the latest error per alias.
            ErroredEndpoints[alias] = status;
        }

        protected void ClearError(SipUri alias)
        {
            ErroredEndpoints.TryRemove(alias, out _);
        }

        public IEnumerable<AliasDispatcherHealth> GetErrors()
        {
            // ConcurrentDictionary.Values returns a copy taken at call time.
            return ErroredEndpoints.Values;
        }
    }
}
