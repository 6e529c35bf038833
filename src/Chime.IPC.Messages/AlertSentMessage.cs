using DataLayer.DTOs.Alert;

namespace Chime.IPC.Messages
{
    public class AlertSentMessage : IpcMessage
    {
        public HubAlertModel Alert { get; set; }

        public AlertSentMessage() { }

        public AlertSentMessage(HubAlertModel alert)
        {
            Alert = alert;
        }
    }
}
