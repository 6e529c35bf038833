using System.Collections.Generic;

namespace Chime.IPC.Commands
{
    public class AgentPresencesCommand : IpcCommand
    {
        public List<AgentPresenceCommand> Presences { get; set; }
    }
}
