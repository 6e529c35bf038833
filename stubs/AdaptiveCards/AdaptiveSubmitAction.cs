// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AdaptiveCards;

public class AdaptiveSubmitAction : AdaptiveAction
{
    public override string Type { get; set; } = "Action.Submit";

    public object Data { get; set; }

    /// <summary>Data as JSON text.</summary>
    [JsonIgnore]
    public string DataJson
    {
        get => Data == null ? null : JsonConvert.SerializeObject(Data);
        set => Data = string.IsNullOrEmpty(value) ? null : JToken.Parse(value);
    }
}
