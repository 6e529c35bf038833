// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Schema
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class ChannelAccount
    {
        public ChannelAccount(string id = null, string name = null, string role = null, string aadObjectId = null)
        {
            Id = id;
            Name = name;
            Role = role;
            AadObjectId = aadObjectId;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string AadObjectId { get; set; }
        public string Role { get; set; }

        /// <summary>
        /// Unknown JSON fields go into this private dictionary, whereas the library exposes them as
        /// public Properties.
        /// </summary>
        [JsonExtensionData]
        private IDictionary<string, JToken> Properties { get; set; } = new Dictionary<string, JToken>();
    }
}
