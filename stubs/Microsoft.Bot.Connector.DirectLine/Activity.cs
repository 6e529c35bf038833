// Stand-in for the Microsoft.Bot.Connector.DirectLine package (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Connector.DirectLine
{
    /// <summary>An activity as Direct Line carries it (camelCase JSON, nulls left out).</summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Activity
    {
        public Activity(string type = null)
        {
            Type = type;
        }

        public string Type { get; set; }
        public string Id { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public ChannelAccount From { get; set; }
        public string Text { get; set; }
        public string AttachmentLayout { get; set; }
        public IList<Attachment> Attachments { get; set; }
        public SuggestedActions SuggestedActions { get; set; }
        public IList<ChannelAccount> MembersAdded { get; set; }
        public object ChannelData { get; set; }
        public object Value { get; set; }

        public static Activity CreateMessageActivity()
        {
            return new Activity("message");
        }

        public static Activity CreateConversationUpdateActivity()
        {
            return new Activity("conversationUpdate");
        }

        public static Activity CreateEndOfConversationActivity()
        {
            return new Activity("endOfConversation");
        }
    }
}
