using Chime.Enums;

namespace Chime.IPC.Commands
{
    public class LeaveChatCommand : IpcCommand
    {
        public string SessionGuid { get; set; }

        public int SessionID { get; set; }

        public SipUri AgentUri { get; set; }

        public int QueueID { get; set; }

        public int AgentID { get; set; }
    }
}
