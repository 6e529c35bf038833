// Stand-in for the Microsoft.Bot.Connector.DirectLine package (not served here): only the members Chime calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Connector.DirectLine
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ChannelAccount
    {
        public ChannelAccount(string id = null, string name = null)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; set; }
        public string Name { get; set; }
    }
}
