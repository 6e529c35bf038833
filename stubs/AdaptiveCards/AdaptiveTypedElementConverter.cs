// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AdaptiveCards;

/// <summary>Reads an element or action as the class its "type" names; other schema types are kept as unknown elements.</summary>
public class AdaptiveTypedElementConverter : JsonConverter
{
    /// <summary>
    /// Only these types are read as their classes in this stub; the package's converter maps every
    /// schema type, so RichTextBlock, Table and the others listed below come back here as unknown
    /// elements or actions.
    /// </summary>
    private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
    {
        ["AdaptiveCard"] = typeof(AdaptiveCard), ["TextBlock"] = typeof(AdaptiveTextBlock), ["Container"] = typeof(AdaptiveContainer),
        ["ColumnSet"] = typeof(AdaptiveColumnSet), ["Column"] = typeof(AdaptiveColumn), ["FactSet"] = typeof(AdaptiveFactSet),
        ["Image"] = typeof(AdaptiveImage), ["Input.ChoiceSet"] = typeof(AdaptiveChoiceSetInput), ["Input.Text"] = typeof(AdaptiveTextInput),
        ["Action.Submit"] = typeof(AdaptiveSubmitAction), ["Action.OpenUrl"] = typeof(AdaptiveOpenUrlAction),
    };

    private static readonly string[] OtherSchemaTypes =
    {
        "RichTextBlock", "ImageSet", "Media", "ActionSet", "Table", "Input.Number", "Input.Date", "Input.Time", "Input.Toggle",
        "Action.ShowCard", "Action.ToggleVisibility", "Action.Execute",
    };

    public override bool CanWrite => false;

    public override bool CanConvert(Type objectType) => typeof(AdaptiveTypedElement).IsAssignableFrom(objectType);

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
        {
            return null;
        }

        var json = JObject.Load(reader);
        var type = (string)json["type"];
        if (type == null || !Types.TryGetValue(type, out var target) || !objectType.IsAssignableFrom(target))
        {
            if (!objectType.IsAbstract ? type != null && !Types.ContainsKey(type) : type == null || !Types.ContainsKey(type) && !OtherSchemaTypes.Contains(type))
            {
                (serializer.Context.Context as List<AdaptiveWarning>)?.Add(new AdaptiveWarning("UnknownElementType", $"Unknown element type '{type}'"));
            }

            target = !objectType.IsAbstract ? objectType
                : typeof(AdaptiveAction).IsAssignableFrom(objectType) ? typeof(AdaptiveUnknownAction)
                : type != null && type.StartsWith("Input.") ? typeof(AdaptiveUnknownInput) : typeof(AdaptiveUnknownElement);
        }

        var element = (AdaptiveTypedElement)Activator.CreateInstance(target, true);
        serializer.Populate(json.CreateReader(), element);
        return element;
    }
}
