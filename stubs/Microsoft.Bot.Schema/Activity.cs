// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Schema
{
    /// <summary>A Bot Framework activity as the REST protocol carries it (camelCase JSON, nulls left out).</summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class Activity : IMessageActivity, ITypingActivity
    {
        public Activity()
        {
        }

        public Activity(string type)
        {
            Type = type;
        }

        public string Type { get; set; }
        public string Id { get; set; }
        public DateTimeOffset? Timestamp { get; set; }
        public DateTimeOffset? LocalTimestamp { get; set; }
        public string ServiceUrl { get; set; }
        public string ChannelId { get; set; }
        public ChannelAccount From { get; set; }
        public ConversationAccount Conversation { get; set; }
        public ChannelAccount Recipient { get; set; }
        public string Locale { get; set; }
        public string Text { get; set; }
        public string AttachmentLayout { get; set; }
        /// <summary>
        /// A new Activity here starts with an empty Attachments list; in Microsoft.Bot.Schema the
        /// property starts as null, as Entities does in both.
        /// </summary>
        public IList<Attachment> Attachments { get; set; } = new List<Attachment>();
        public IList<Entity> Entities { get; set; }
        public object ChannelData { get; set; }
        public object Value { get; set; }
        public IList<ChannelAccount> MembersAdded { get; set; }
        public string Importance { get; set; }
        public string ReplyToId { get; set; }

        public static IMessageActivity CreateMessageActivity()
        {
            return new Activity(ActivityTypes.Message) { Attachments = new List<Attachment>(), Entities = new List<Entity>() };
        }

        public static ITypingActivity CreateTypingActivity()
        {
            return new Activity(ActivityTypes.Typing);
        }

        /// <summary>A message answering this activity: sender and recipient swapped, same conversation.</summary>
        public Activity CreateReply(string text = null, string locale = null)
        {
            return new Activity(ActivityTypes.Message)
            {
                Timestamp = DateTimeOffset.UtcNow,
                From = new ChannelAccount(Recipient?.Id, Recipient?.Name),
                Recipient = new ChannelAccount(From?.Id, From?.Name),
                ReplyToId = Id,
                ServiceUrl = ServiceUrl,
                ChannelId = ChannelId,
                Conversation = new ConversationAccount(Conversation?.IsGroup, Conversation?.ConversationType, Conversation?.Id),
                Text = text ?? string.Empty,
                Locale = locale ?? Locale,
                Attachments = new List<Attachment>(),
                Entities = new List<Entity>()
            };
        }

        public T GetChannelData<T>()
        {
            if (ChannelData == null)
            {
                return default(T);
            }

            return ChannelData is T data ? data : JObject.FromObject(ChannelData).ToObject<T>();
        }

        public ConversationReference GetConversationReference()
        {
            return new ConversationReference
            {
                ActivityId = Id,
                User = From,
                Bot = Recipient,
                Conversation = Conversation,
                ChannelId = ChannelId,
                Locale = Locale,
                ServiceUrl = ServiceUrl
            };
        }

        /// <summary>Addresses this activity by a reference: as coming from its user (incoming) or as the bot's answer to it.</summary>
        public Activity ApplyConversationReference(ConversationReference reference, bool isIncoming = false)
        {
            ChannelId = reference.ChannelId;
            ServiceUrl = reference.ServiceUrl;
            Conversation = reference.Conversation;
            Locale = reference.Locale ?? Locale;
            if (isIncoming)
            {
                From = reference.User;
                Recipient = reference.Bot;
                Id = reference.ActivityId ?? Id;
            }
            else
            {
                From = reference.Bot;
                Recipient = reference.User;
                ReplyToId = reference.ActivityId ?? ReplyToId;
            }

            return this;
        }

        /// <summary>Puts an @mention of the user at the start of the text, with its mention entity.</summary>
        public Mention AddMentionToText(ChannelAccount mentionedUser, string mentionText = null)
        {
            var mention = new Mention { Mentioned = mentionedUser, Text = $"<at>{mentionText ?? mentionedUser.Name}</at>" };
            Text = string.IsNullOrEmpty(Text) ? mention.Text : mention.Text + " " + Text;
            Entities = Entities ?? new List<Entity>();
            Entities.Add(mention);
            return mention;
        }
    }
}
