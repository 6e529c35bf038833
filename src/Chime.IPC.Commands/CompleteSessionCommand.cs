namespace Chime.IPC.Commands
{
    public class CompleteSessionCommand : IpcCommand
    {
        public string SessionGuid { get; set; }
    }
}
