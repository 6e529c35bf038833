using System;
using Newtonsoft.Json;
using QueueBot.Teams;

namespace QueueBot.Teams
{
    /// <summary>
    /// A JSON construct of basic information contained within the <see cref="TeamsInboundConnection" />
    /// Purpose is to avoid JSON serialization and avoid circular references.
    /// </summary>
    public class BotSeekerInfo
    {
        /// <summary>
        /// Needed by the JSON deserializer. Obsolete makes any other caller get a warning.
        /// </summary>
        [Obsolete("DON'T USE - FOR JSON SERIALIZATION")]
        public BotSeekerInfo()
        {
        }

        /// <summary>
        /// Copies the connection's values once, so later changes to the connection are not
        /// reflected here.
        /// </summary>
        public BotSeekerInfo(TeamsInboundConnection inboundConnection)
        {
            if (inboundConnection == null) throw new ArgumentNullException("inboundConnection");
            Email = inboundConnection.SeekerEmail;
            OriginalChannelId = inboundConnection.ChannelId;
            ID = inboundConnection.SeekerId;
            Name = inboundConnection.SeekerName;
            Locale = inboundConnection.SeekerLocale;
        }

        /// <summary>
        /// Email and OriginalChannelId serialize under their C# names, unlike the lowercase members
        /// below.
        /// </summary>
        public string Email { get; set; }
        public string OriginalChannelId { get; set; }
        /// <remarks> Serializing out as `id` in JSON vs. `ID` </remarks>
        [JsonProperty("id")]
        public string ID { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("locale")]
        public string Locale { get; set; }
    }
}
