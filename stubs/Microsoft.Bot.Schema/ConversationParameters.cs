// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Schema
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ConversationParameters
    {
        public ChannelAccount Bot { get; set; }
        public IList<ChannelAccount> Members { get; set; }
        public Activity Activity { get; set; }
        public object ChannelData { get; set; }
    }
}
