namespace Chime.IPC.Commands
{
    public class TurnOnVirtualAgentsCommand : IpcCommand
    {
    }
}
