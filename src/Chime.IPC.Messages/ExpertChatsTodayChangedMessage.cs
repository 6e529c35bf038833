namespace Chime.IPC.Messages
{
    public class ExpertChatsTodayChangedMessage : IpcMessage
    {
        public int ExpertId { get; set; }

        public int ChatsToday { get; set; }
    }
}
