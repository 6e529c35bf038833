namespace Chime.IPC.Commands
{
    public class SetTranscriptRequestedCommand : IpcCommand
    {
        public string SessionGuid { get; set; }

        public bool TranscriptRequested { get; set; }
    }
}
