// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Schema
{
    /// <summary>Metadata of an activity; keeps the fields of its type beside Type, to be read with GetAs.</summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Entity
    {
        public Entity(string type = null)
        {
            Type = type;
        }

        public string Type { get; set; }

        /// <summary>
        /// Private here, unlike Bot Schema's public JObject Properties.
        /// </summary>
        [JsonExtensionData]
        private IDictionary<string, JToken> Properties { get; set; } = new Dictionary<string, JToken>();

        public T GetAs<T>()
        {
            return JObject.FromObject(this).ToObject<T>();
        }
    }
}
