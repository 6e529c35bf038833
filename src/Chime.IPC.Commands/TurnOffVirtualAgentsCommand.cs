namespace Chime.IPC.Commands
{
    public class TurnOffVirtualAgentsCommand : IpcCommand
    {
    }
}
