// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace AdaptiveCards;

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
public class AdaptiveChoice
{
    public string Title { get; set; }

    public string Value { get; set; }
}
