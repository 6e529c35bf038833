/*
 * Maps one entry of the manifest's staticTabs array; each JsonProperty gives the camelCase member
 * name used in manifest.json.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ChimeSH.Model.Queues
{
    /// <summary>A static (personal) tab of a Teams app manifest.</summary>
    public class StaticTab
    {
        [JsonProperty("entityId")]
        public string EntityId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("contentUrl")]
        public string ContentUrl { get; set; }

        [JsonProperty("websiteUrl")]
        public string WebsiteUrl { get; set; }

        [JsonProperty("scopes")]
        public List<string> Scopes { get; set; }
    }
}
