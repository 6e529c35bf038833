namespace Chime.IPC.Commands
{
    public class HeartbeatCommand : IpcCommand
    {
    }
}
