using QueueBot.Interfaces;

namespace Chime.IPC.Commands
{
    public class EndSeekerSessionCommand : IpcCommand
    {
        public ChatID ChatID { get; set; }
    }
}
