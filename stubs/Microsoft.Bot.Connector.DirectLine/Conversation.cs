// Stand-in for the Microsoft.Bot.Connector.DirectLine package (not served here): only the members Chime calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Connector.DirectLine
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Conversation
    {
        public string ConversationId { get; set; }

        [JsonProperty("expires_in")]
        public int? ExpiresIn { get; set; }

        public string StreamUrl { get; set; }
    }
}
