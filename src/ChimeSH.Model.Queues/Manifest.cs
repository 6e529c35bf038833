using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChimeSH.Model.Queues
{
    /// <summary>A Teams app manifest (manifest.json of the app package): the members Chime edits; all others are kept as they are.</summary>
    public class Manifest
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("name")]
        public ManifestName Name { get; set; }

        /// <summary>
        /// Starts as an empty list, so tabs can be added even when the template has no staticTabs
        /// member.
        /// </summary>
        [JsonProperty("staticTabs")]
        public List<StaticTab> StaticTabs { get; set; } = new List<StaticTab>();

        [JsonProperty("validDomains")]
        public List<string> ValidDomains { get; set; } = new List<string>();

        /// <summary>
        /// Collects every member not mapped above, so deserializing and re-serializing keeps the
        /// rest of the template.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> OtherMembers { get; set; } = new Dictionary<string, JToken>();
    }
}
