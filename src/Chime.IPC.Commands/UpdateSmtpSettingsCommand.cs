namespace Chime.IPC.Commands
{
    public class UpdateSmtpSettingsCommand : IpcCommand
    {

    }
}
