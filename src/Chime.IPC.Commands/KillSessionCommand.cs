namespace Chime.IPC.Commands
{
    public class KillSessionCommand : IpcCommand
    {
        public string SessionGuid { get; set; }
    }
}
