// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AdaptiveCards;

public class AdaptiveChoiceSetInput : AdaptiveInput
{
    public override string Type { get; set; } = "Input.ChoiceSet";

    public List<AdaptiveChoice> Choices { get; set; } = new List<AdaptiveChoice>();

    public string Value { get; set; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public AdaptiveChoiceInputStyle Style { get; set; }
}
