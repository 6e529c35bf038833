// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AdaptiveCards;

public class AdaptiveCard : AdaptiveTypedElement
{
    public const string ContentType = "application/vnd.microsoft.card.adaptive";

    private AdaptiveCard()
    {
    }

    public AdaptiveCard(string schemaVersion)
    {
        Version = schemaVersion;
    }

    public override string Type { get; set; } = "AdaptiveCard";

    /// <summary>
    /// Version is a plain string in this stub, unlike the package, where it is an
    /// AdaptiveSchemaVersion.
    /// </summary>
    public string Version { get; set; }

    public List<AdaptiveElement> Body { get; set; } = new List<AdaptiveElement>();

    public List<AdaptiveAction> Actions { get; set; } = new List<AdaptiveAction>();

    public bool ShouldSerializeActions() => Actions?.Count > 0;

    public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);

    public static AdaptiveCardParseResult FromJson(string json)
    {
        var result = new AdaptiveCardParseResult();
        try
        {
            JObject card;
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
            {
                card = JObject.Load(reader);
            }

            // This stub checks only the type; the package also reads and checks the schema
            // version.
            if ((string)card["type"] != "AdaptiveCard")
            {
                throw new AdaptiveSerializationException("Property 'type' must be 'AdaptiveCard'");
            }

            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None,
                Context = new StreamingContext(StreamingContextStates.All, result.Warnings),
            });
            result.Card = card.ToObject<AdaptiveCard>(serializer);
        }
        catch (JsonException e)
        {
            throw new AdaptiveSerializationException(e.Message, e);
        }

        return result;
    }
}
