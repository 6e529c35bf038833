// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Schema
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ConversationReference
    {
        public string ActivityId { get; set; }
        public ChannelAccount User { get; set; }
        public ChannelAccount Bot { get; set; }
        public ConversationAccount Conversation { get; set; }
        public string ChannelId { get; set; }
        public string Locale { get; set; }
        public string ServiceUrl { get; set; }
    }
}
