// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    /// <summary>Reads an entity as the model class its @odata.type names (e.g. a group member as User or Group).</summary>
    internal class EntityConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(Entity).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            var name = ((string)json["@odata.type"])?.Split('.').Last();
            var type = string.IsNullOrEmpty(name) ? null : typeof(Entity).Assembly.GetType("Microsoft.Graph." + char.ToUpperInvariant(name[0]) + name.Substring(1));
            var result = Activator.CreateInstance(type != null && objectType.IsAssignableFrom(type) ? type : objectType);
            using (var entityReader = json.CreateReader())
            {
                serializer.Populate(entityReader, result);
            }

            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
