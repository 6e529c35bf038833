/*
 * Converts messages to and from single-line JSON carrying .NET type names, letting Parse return
 * the concrete message type; ToByteArray encodes the same JSON as UTF-8.
 */
using Newtonsoft.Json;
using System;
using System.Text;

namespace Chime.IPC.Messages
{
    public class IpcMessage
    {
        /// <summary>
        /// A new instance gets a fresh ID, but Parse replaces it when the JSON carries a MsgID.
        /// </summary>
        public Guid MsgID { get; set; } = Guid.NewGuid();

        /// <summary>
        /// TypeNameHandling.All writes type names for this object and any nested values.
        /// </summary>
        [JsonIgnore]
        private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.All,
            SerializationBinder = new IpcSerializationBinder()
        };

        public static IpcMessage Parse(string json)
        {
            return JsonConvert.DeserializeObject<IpcMessage>(json, JsonSerializerSettings);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None, JsonSerializerSettings);
        }

        public byte[] ToByteArray()
        {
            return Encoding.UTF8.GetBytes(this.ToJson());
        }
    }
}
