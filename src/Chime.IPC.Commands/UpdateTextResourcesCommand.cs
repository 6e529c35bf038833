namespace Chime.IPC.Commands
{
    public class UpdateTextResourcesCommand : IpcCommand
    {
    }
}
