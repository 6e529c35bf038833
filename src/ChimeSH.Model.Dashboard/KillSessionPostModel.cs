/*
 * JSON-bound request naming a session by guid and sessionId; sessionId keeps -1 when the JSON
 * omits it.
 */
using Newtonsoft.Json;

namespace ChimeSH.Model.Dashboard
{
    public class KillSessionPostModel
    {
        [JsonProperty(PropertyName = "guid")]
        public string Guid { get; set; }
        
        [JsonProperty(PropertyName = "sessionId")]
        public int SessionId { get; set; } = -1;
    }
}
