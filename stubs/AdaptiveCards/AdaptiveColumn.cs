// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AdaptiveCards;

public class AdaptiveColumn : AdaptiveContainer
{
    public override string Type { get; set; } = "Column";

    /// <summary>"auto", "stretch", a weight ("2") or pixels ("50px"); a weight is written as a JSON number.</summary>
    [JsonIgnore]
    public string Width { get; set; }

    [JsonProperty("width")]
    private object WidthJson
    {
        get => Width != null && decimal.TryParse(Width, NumberStyles.Number, CultureInfo.InvariantCulture, out _) ? new JRaw(Width) : (object)Width;
        set => Width = value == null ? null : System.Convert.ToString(value is JValue v ? v.Value : value, CultureInfo.InvariantCulture);
    }
}
