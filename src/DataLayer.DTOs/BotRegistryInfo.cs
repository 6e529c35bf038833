/*
 * Describes one registered bot with the queues it is placed in, optionally with its decrypted
 * secret, and checks the fields a registry entry needs. Database rows come in through the
 * two-argument constructor, while incoming JSON goes through the hidden parameterless one and is
 * then checked with ValidateFields.
 */
namespace DataLayer.DTOs
{
    using System;
    using System.Linq;
    using Admin;
    using Chime.Utils;
    using DataLayer.Data;
    using Newtonsoft.Json;

    public class BotRegistryInfo
    {
        [Obsolete("!Don't ever user this, it's just for JSON serialization!", error: true)]
        public BotRegistryInfo()
        {
            // Starts with an empty array so a deserialized object that lacks InQueues does not end
            // up with a null array.
            this.InQueues = new QueueNameId[0];
        }

        public BotRegistryInfo(BotRegistry botRegistry, bool withPw = false)
        {
            this.RegistryId = botRegistry.ID;
            this.BotId = botRegistry.BotId;
            this.BotName = botRegistry.BotName;
            this.Description = botRegistry.Description;
            this.AddedUtc = botRegistry.CreatedUtc;

            // One QueueNameId per QueueBot row linked to this registry entry; a bot in no queue
            // gets an empty array.
            this.InQueues = botRegistry.QueueBots.Select(qb => new QueueNameId(qb)).ToArray();
            // Without withPw the stored secret is never read and BotSecret stays null.
            if (withPw)
            {
                this.BotSecret = new SimplerAES().TryDecrypt(botRegistry.BotSecret, "BotSecret");
            }
        }

        public QueueNameId[] InQueues { get; set; }

        [JsonProperty("RegistryId")]
        public int RegistryId { get; set; }
        
        public string Description { get; set; }
        
        public string BotName { get; set; }
            
        public string BotSecret { get; set; }

        [JsonProperty("BotId")]
        public string BotId { get; set; }

        public DateTime AddedUtc { get; set; }

        /// <summary>
        /// Checks run in this order and the first failure throws, with empty treated like null;
        /// BotId must also parse as a Guid, so "abc" passes the empty check and then throws
        /// ArgumentException.
        /// </summary>
        public void ValidateFields()
        {
            if (string.IsNullOrEmpty(this.BotName))
            {
                throw new ArgumentNullException(nameof(BotName));
            }
            else if (string.IsNullOrEmpty(this.BotSecret))
            {
                throw new ArgumentNullException(nameof(BotSecret));
            }
            else if (string.IsNullOrEmpty(this.BotId))
            {
                throw new ArgumentNullException(nameof(BotId));
            }
            else if (!Guid.TryParse(this.BotId, out var id))
            {
                throw new ArgumentException("Invalid Bot ID", nameof(BotId));
            }
        }
    }
}
