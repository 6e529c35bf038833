using Chime.Utils;
using DataLayer.Data;

namespace DataLayer.DTOs.Alert
{
    /// <summary>
    /// Sign-in data of a queue's dispatcher (bot) or of an alias dispatcher.
    /// </summary>
    public class QueueLoginCredentials
    {
        public QueueLoginCredentials() { }

        /// <summary>
        /// Requires the Channel navigation to be loaded.
        /// </summary>
        public QueueLoginCredentials(Data.Queue queue) : this(queue.Channel)
        {
            QueueId = queue.QueueID;
        }

        /// <summary>
        /// Uri and BotId both hold the channel URI. QueueId stays null for a bare channel.
        /// </summary>
        public QueueLoginCredentials(Channel channel)
        {
            Uri = channel.URI;
            BotId = channel.URI;
            Username = channel.Username;
            // ClearPassword holds the decrypted value, so treat this object as carrying a secret.
            ClearPassword = new SimplerAES().TryDecrypt(channel.Password, null);
            Domain = channel.Domain;
            ServerFQDN = channel.ServerFQDN;
        }

        public int? QueueId { get; set; }
        public string Uri { get; set; }
        public string BotId { get; set; }
        public string Username { get; set; }
        public string ClearPassword { get; set; }
        public string Domain { get; set; }
        public string ServerFQDN { get; set; }

        /// <summary>
        /// The web chat's DirectLine secret, kept in the dispatcher's domain field.
        /// </summary>
        public string WebChatDirectLineToken => Domain;
    }
}
