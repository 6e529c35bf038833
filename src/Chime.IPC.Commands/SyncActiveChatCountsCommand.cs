using System.Collections.Generic;

namespace Chime.IPC.Commands
{
    public class SyncActiveChatCountsCommand : IpcCommand
    {
        /// <summary>
        /// Key is EXPERT ID.  Value is current active chats
        /// </summary>
        public Dictionary<int, int> AgentCounts { get; set; }
    }
}
