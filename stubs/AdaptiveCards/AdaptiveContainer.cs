// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AdaptiveCards;

public class AdaptiveContainer : AdaptiveElement
{
    public override string Type { get; set; } = "Container";

    public List<AdaptiveElement> Items { get; set; } = new List<AdaptiveElement>();

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public AdaptiveVerticalContentAlignment VerticalContentAlignment { get; set; }
}
