// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using Newtonsoft.Json;

namespace Nancy.Json
{
    /// <summary>JSON by Newtonsoft.Json; property names match case-insensitively and dictionary keys keep their casing.</summary>
    public class JavaScriptSerializer
    {
        public bool RetainCasing { get; set; }

        public T Deserialize<T>(string input) => JsonConvert.DeserializeObject<T>(input);
    }
}
