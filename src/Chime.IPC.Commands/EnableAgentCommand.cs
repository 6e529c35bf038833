namespace Chime.IPC.Commands
{
    public class EnableAgentCommand : IpcCommand
    {
        public int ExpertId { get; set; }
    }
}
