#region

using System;
using System.Collections.Generic;

#endregion

namespace QueueBot.Interfaces
{
    /// <summary>
    /// TryAdd and TryRemove report success as bool rather than throwing. Broadcast defaults to
    /// true, so callers must pass false to skip it.
    /// </summary>
    public interface ITemporaryUnavailableAgentList
    {
        /// <summary>
        /// Returns all agents.
        /// </summary>
        IEnumerable<IExpert> Agents { get; }

        /// <summary>
        /// Refresh stale agents
        /// </summary>
        void Refresh();

        /// <summary>
        /// Adds a temporarily unavailable agent to the list.
        /// </summary>
        bool TryAdd(IExpert expert, TimeSpan? timeout = null, bool broadcast = true);

        /// <summary>
        /// removes temporarily unavailable agent from the list.
        /// </summary>
        bool TryRemove(IExpert expert, bool broadcast = true);
    }
}
