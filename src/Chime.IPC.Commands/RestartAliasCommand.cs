namespace Chime.IPC.Commands
{
    public class RestartAliasCommand : IpcCommand
    {
        public string AliasUri { get; set; }
    }
}
