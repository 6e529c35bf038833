// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    /// <summary>A Graph entity: its id, @odata.type, and the JSON properties no model property holds (e.g. "x@odata.bind").</summary>
    public class Entity
    {
        public string Id { get; set; }

        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }
}
