namespace Chime.IPC.Commands
{
    public class SetActiveChatCountCommand : IpcCommand
    {
        public int ExpertId { get; set; }

        public int NewCount { get; set; }
    }
}
