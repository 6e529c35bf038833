using QueueBot.Interfaces;
using System.Collections.Generic;

namespace Chime.IPC.Messages
{
    public class NewContextWindowTabsMessage : IpcMessage
    {
        public string SessionId { get; set; }
        public List<ContextWindowTab> CustomTabs { get; set; }
    }
}
