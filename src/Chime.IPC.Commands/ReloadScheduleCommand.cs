namespace Chime.IPC.Commands
{
    public class ReloadScheduleCommand : IpcCommand
    {
    }
}
