namespace Chime.IPC.Commands
{
    public class UpdateVirtualAgentsCommand : IpcCommand
    {

    }
}
