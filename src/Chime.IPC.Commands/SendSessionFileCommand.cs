namespace Chime.IPC.Commands
{
    public class SendSessionFileCommand : IpcCommand
    {
        public string SessionGuid { get; set; }

        public string FileName { get; set; }

        public string FileUrl { get; set; }
    }
}
