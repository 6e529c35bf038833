// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Schema
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ConversationResourceResponse
    {
        public ConversationResourceResponse(string activityId = null, string serviceUrl = null, string id = null)
        {
            ActivityId = activityId;
            ServiceUrl = serviceUrl;
            Id = id;
        }

        public string ActivityId { get; set; }
        public string ServiceUrl { get; set; }
        public string Id { get; set; }
    }
}
