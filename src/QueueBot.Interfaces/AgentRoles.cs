/*
 * Bit flags for agent roles that combine, e.g. Agent | Manager = 5; NoChat is another name for
 * NoChats.
 */
using System;

namespace QueueBot.Interfaces
{
    [Flags]
    public enum AgentRoles
    {
        None = 0,
        Agent = 1,
        Reviewer = 1 << 1,
        Manager = 1 << 2,
        Admin = 1 << 3,
        NoChats = 1 << 4,
        NoChat = NoChats,
        Disabled = 1 << 5
    }
}
