using Newtonsoft.Json;

namespace ChimeSH.Model.Queues
{
    /// <summary>The name of a Teams app in its manifest.</summary>
    public class ManifestName
    {
        /// <summary>
        /// BotPackage.Name reads this member from the parsed manifest.
        /// </summary>
        [JsonProperty("short")]
        public string Short { get; set; }

        [JsonProperty("full")]
        public string Full { get; set; }
    }
}
