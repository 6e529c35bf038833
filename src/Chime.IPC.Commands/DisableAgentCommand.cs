namespace Chime.IPC.Commands
{
    public class DisableAgentCommand : IpcCommand
    {
        public int ExpertId { get; set; }
    }
}
