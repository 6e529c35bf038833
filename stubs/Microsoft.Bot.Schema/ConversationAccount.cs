// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Schema
{
    /// <summary>
    /// Reading JSON here drops name, tenantId and other fields that the library class keeps.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ConversationAccount
    {
        public ConversationAccount(bool? isGroup = null, string conversationType = null, string id = null)
        {
            IsGroup = isGroup;
            ConversationType = conversationType;
            Id = id;
        }

        public bool? IsGroup { get; set; }
        public string ConversationType { get; set; }
        public string Id { get; set; }
    }
}
