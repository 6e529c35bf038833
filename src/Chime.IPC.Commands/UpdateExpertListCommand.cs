namespace Chime.IPC.Commands
{
    public class UpdateExpertListCommand : IpcCommand
    {
    }
}
