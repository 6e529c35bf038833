namespace Chime.IPC.Commands
{
    public class UpdateBasicSettingsCommand : IpcCommand
    {
        public string QueueName { get; set; }

        public string Description { get; set; }

        public bool EnableChatTranscripts { get; set; }

        public int LicenseId { get; set; }

        public bool RestartAlertManager { get; set; }
    }
}
