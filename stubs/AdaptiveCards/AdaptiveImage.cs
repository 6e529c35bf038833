// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using Newtonsoft.Json;

namespace AdaptiveCards;

public class AdaptiveImage : AdaptiveElement
{
    public AdaptiveImage()
    {
    }

    public AdaptiveImage(string url)
    {
        Url = url;
    }

    public override string Type { get; set; } = "Image";

    public string Url { get; set; }

    public string AltText { get; set; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public AdaptiveImageSize Size { get; set; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public AdaptiveImageStyle Style { get; set; }
}
