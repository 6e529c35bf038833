/*
 * Flattens a queue-bot assignment, or a registry entry, into one serializable shape that names the
 * bot, its queue and who added it. Both constructors read straight from the given object, so it
 * must be non-null, and for QueueBot its BotRegistry and Expert must also be reachable.
 */
namespace DataLayer.DTOs
{
    using System;
    using Chime.Utils;
    using DataLayer.DTOs.Expert;
    using DataLayer.Data;
    using Newtonsoft.Json;

    public class BotInfo
    {
        /// <summary>
        /// Marked obsolete with error set to true, so any direct call fails to compile, while a
        /// JSON serializer can still reach it through reflection.
        /// </summary>
        [Obsolete("!Don't ever user this, it's just for JSON serialization!", error: true)]
        public BotInfo()
        {
        }

        public BotInfo(QueueBot additionalBot)
        {
            this.Id = additionalBot.ID;
            this.BotId = additionalBot.BotRegistry.BotId;
            this.BotName = additionalBot.BotRegistry.BotName;
            // The stored registry secret is passed through SimplerAES.TryDecrypt before it is
            // exposed here.
            this.BotSecret = new SimplerAES().TryDecrypt(additionalBot.BotRegistry.BotSecret, "BotSecret");
            this.AddedUtc = additionalBot.AddedUtc;
            this.AddedBy = new ExpertBasicData(additionalBot.Expert);
            this.Stage = additionalBot.ConversationStage;
            this.RegistryId = additionalBot.BotRegistryId;
            this.QueueId = additionalBot.QueueId;
            this.Description = additionalBot.BotRegistry.Description;
        }

        /// <summary>
        /// Copies only the name, ids, secret and description; QueueId, Id and Stage stay 0, AddedBy
        /// stays null and AddedUtc stays DateTime.MinValue.
        /// </summary>
        public BotInfo(BotRegistryInfo bot)
        {
            this.BotName = bot.BotName;
            this.BotId = bot.BotId;
            this.BotSecret = bot.BotSecret;
            this.RegistryId = bot.RegistryId;
            this.Description = bot.Description;
        }

        public int QueueId { get; set; }

        public int RegistryId { get; set; }

        public int Id { get; set; }

        public string BotId { get; set; }

        public string BotSecret { get; set; }

        public string BotName { get; set; }

        public DateTime AddedUtc { get; set; }

        public ExpertBasicData AddedBy { get; set; }

        public int Stage { get; set; }

        public string Description { get; set; }
    }
}
