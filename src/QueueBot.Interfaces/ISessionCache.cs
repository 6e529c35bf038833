/*
 * Read-only view giving just the IDs of connected sessions.
 */
using System.Collections.Generic;

namespace QueueBot.Interfaces
{
    public interface ISessionCache
    {
        IReadOnlyList<int> ConnectedSessionIds { get; }
    }
}
