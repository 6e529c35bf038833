using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using QueueBot.Interfaces;

namespace QueueBot.Routing
{
    /// <summary>
    /// Delays when a <see cref="IExpert"/> becomes available again after the end of a chat session.
    /// Necessary due to lag between receiving a session ended event, and having that event reflected in the routing plugin.
    /// It is thread-safe.
    /// </summary>
    public class TemporaryUnavailableAgentList : ITemporaryUnavailableAgentList
    {
        private const int FudgeFactor = 10;
        /// <summary>
        /// This is read on every call, so timeout changes apply to later adds. With the built-in
        /// default it is 50 + 10 = 60 seconds.
        /// </summary>
        private TimeSpan DefaultUnavailableLimit => TimeSpan.FromSeconds(AgentTimeoutSeconds() + FudgeFactor);

        private Action<LockoutAgentEventArgs> OnLockout { get; }
        private Func<int> AgentTimeoutSeconds { get; }

        /// <summary>
        /// Expired experts stay listed until Refresh removes them.
        /// </summary>
        public IEnumerable<IExpert> Agents => _expertsTempUnavailable.Keys;

        /// <summary>
        /// Constructor for <see cref="TemporaryUnavailableAgentList"/>
        /// </summary>
        /// <param name="onLockout">Delgate to be called when an agent becomes unavailable.
        /// This action may be delayed substantially with respect to the addition to this collection.</param>
        /// <param name="timeoutSeconds">Delegate to get the current agent timeout</param>
        public TemporaryUnavailableAgentList(Action<LockoutAgentEventArgs> onLockout = null, Func<int> timeoutSeconds = null)
        {
            OnLockout = onLockout;
            // Without a timeout delegate, the agent timeout is 50 seconds.
            AgentTimeoutSeconds = timeoutSeconds ?? (() => 50);
        }

        private readonly ConcurrentDictionary<IExpert, DateTime> _expertsTempUnavailable =
            new ConcurrentDictionary<IExpert, DateTime>();

        /// <summary>
        /// Clears all unavailable agents from the collection for whom enough time has passed
        /// that they should now be available.
        /// </summary>
        public void Refresh()
        {
            // Entries whose deadline has passed are collected first, then removed one by one, so
            // an expert re-added between these steps may also be removed.
            var toRemove = _expertsTempUnavailable.Where(kv => kv.Value < DateTime.UtcNow).Select(kv => kv.Key).ToList();
            foreach (var expert in toRemove)
            {
                _expertsTempUnavailable.TryRemove(expert, out _);
                // We don't broadcast because the agent will think they are available, and will know exactly when they aren't.
            }
        }

        /// <inheritdoc cref="ITemporaryUnavailableAgentList.TryAdd"/>
        /// <summary>
        /// Records an expert as temporarily unavailable for a period of time, where they should not be routed
        /// in this time unless they're the only one.
        /// Thread-safe
        /// </summary>
        /// <param name="expert">Expert to be added to the collection.  Added only if the expert isn't already present</param>
        /// <param name="timeout">How long before the expert is removed from this collection and is available again</param>
        /// <param name="broadcast">Should we broadcast this event to other instances via <see cref="OnLockout"/></param>
        /// <returns>True if the expert was added to this collection; false otherwise.</returns>
        public bool TryAdd(IExpert expert, TimeSpan? timeout = null, bool broadcast = true)
        {
            // The deadline is computed before TryAdd, so a duplicate add keeps the existing
            // deadline. A zero or negative timeout makes the entry expire at the next Refresh.
            var until = DateTime.UtcNow.Add(timeout ?? DefaultUnavailableLimit);

            var retVal = _expertsTempUnavailable.TryAdd(expert, until);
            if (retVal && broadcast)
            {
                // Only a new addition is broadcast, and OnLockout may be null.
                OnLockout?.Invoke(new LockoutAgentEventArgs
                {
                    ExpertID = expert.ID,
                    UntilUtc = until
                });
            }

            return retVal;
        }

        /// <inheritdoc cref="ITemporaryUnavailableAgentList.TryRemove"/>
        /// <summary>
        /// Removes an expert from the unavailable agent collection.
        /// Thread-safe
        /// </summary>
        /// <param name="expert">Expert to be removed from the collection.</param>
        /// <param name="broadcast">Should we broadcast this event to other instances via <see cref="OnLockout"/></param>
        /// <returns></returns>
        public bool TryRemove(IExpert expert, bool broadcast = true)
        {
            var retVal = _expertsTempUnavailable.TryRemove(expert, out _);
            if (retVal && broadcast)
            {
                // A removal is broadcast as a lockout ending now, so receivers see it expire
                // immediately.
                OnLockout?.Invoke(new LockoutAgentEventArgs
                {
                    ExpertID = expert.ID,
                    UntilUtc = DateTime.UtcNow
                });
            }

            return retVal;
        }
    }
}
