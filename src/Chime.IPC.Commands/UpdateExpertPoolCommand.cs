namespace Chime.IPC.Commands
{
    public class UpdateExpertPoolCommand : IpcCommand
    {
    }
}
