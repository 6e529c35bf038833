namespace Chime.IPC.Commands
{
    public class SendCustomStandardReplyCommand : IpcCommand
    {
        public string SessionGuid { get; set; }
        public string Text { get; set; }
        public int ReplyId { get; set; }
    }
}
