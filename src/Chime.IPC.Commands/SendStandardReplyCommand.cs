namespace Chime.IPC.Commands
{
    public class SendStandardReplyCommand : IpcCommand
    {
        public string SessionGuid { get; set; }

        public int ReplyId { get; set; }
    }
}
