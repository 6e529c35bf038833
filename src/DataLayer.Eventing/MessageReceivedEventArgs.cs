/*
 * Carries one chat message with its sender, queue, session and time; Message, MessageId and
 * Attachments stay settable for later steps. Form data passed in any shape is flattened to a
 * string dictionary of its top-level fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataLayer.Eventing
{
    /// <summary>
    /// A chat message of a session (from the guest, an agent or the system), posted to the event queue once logged.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Stamps the message with the current UTC time and no form data.
        /// </summary>
        public MessageReceivedEventArgs(string message, string senderUri, MessageSenderType senderType, int queueId, int sessionId)
            : this(message, senderUri, senderType, queueId, sessionId, DateTime.UtcNow, null)
        {
        }

        public MessageReceivedEventArgs(string message, string senderUri, MessageSenderType senderType, int queueId, int sessionId,
            DateTime timestampUtc, object formData)
        {
            Message = message;
            SenderUri = senderUri;
            SenderType = senderType;
            QueueId = queueId;
            SessionId = sessionId;
            TimestampUtc = timestampUtc;
            FormData = ToFormData(formData);
            Attachments = new List<Attachment>();
        }

        public string Message { get; set; }
        public string SenderUri { get; }
        public MessageSenderType SenderType { get; }
        public int QueueId { get; }
        public int SessionId { get; }
        public DateTime TimestampUtc { get; }
        public int MessageId { get; set; }

        /// <summary>
        /// The values of a submitted card form (the activity's value) by field name, or null.
        /// </summary>
        public Dictionary<string, string> FormData { get; }

        public bool HasFormData => FormData != null && FormData.Count > 0;

        public List<Attachment> Attachments { get; set; }

        private static Dictionary<string, string> ToFormData(object value)
        {
            // A dictionary of strings is kept as the same instance, and null stays null.
            if (value == null || value is Dictionary<string, string>)
            {
                return (Dictionary<string, string>)value;
            }

            JToken token;
            try
            {
                // A JToken is used directly, a string is parsed as JSON, and anything else is
                // serialized. Text that is not valid JSON yields null rather than an exception.
                token = value as JToken ?? (value is string json ? JToken.Parse(json) : JToken.FromObject(value));
            }
            catch (JsonException)
            {
                return null;
            }

            // Only a JSON object gives a dictionary; an array or a scalar gives null. String
            // values are kept raw and others become compact JSON, e.g. {"a":"x","b":2,"c":{"d":1}}
            // gives a=x, b=2, c={"d":1}.
            return (token as JObject)?.Properties().ToDictionary(p => p.Name,
                p => p.Value.Type == JTokenType.String ? (string)p.Value : p.Value.ToString(Formatting.None));
        }
    }
}
