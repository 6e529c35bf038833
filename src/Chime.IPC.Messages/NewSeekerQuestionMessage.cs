namespace Chime.IPC.Messages
{
    public class NewSeekerQuestionMessage : IpcMessage
    {
        public string SessionId { get; set; }
        public string NewQuestion { get; set; }
    }
}
