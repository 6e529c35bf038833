namespace Chime.IPC.Commands
{
    public class ActivityCommand : IpcCommand
    {
        public string ActivityJson { get; set; }

    }
}
