namespace Chime.IPC.Commands
{
    public class ExpertChatsTodayCommand : IpcCommand
    {
        public int ExpertId { get; set; }

        public int ChatsToday { get; set; }
    }
}
