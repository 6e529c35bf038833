using Chime.Enums;

namespace Chime.IPC.Commands
{
    public class AgentPresenceCommand
    {
        public SipUri AgentUri { get; set; }

        public PresenceAvailability Presence { get; set; }
    }
}
