/*
 * Wraps an incoming bot activity as a message, with never-null text, the sender, a UTC timestamp
 * and a copy of its attachments, and can fold the text of card attachments into the message text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Bot.Schema;
using Newtonsoft.Json.Linq;

namespace QueueBot.Teams
{
    /// <summary>
    /// A message a user sent to the bot in a tracked conversation.
    /// </summary>
    public class BotChatMessage
    {
        public BotChatMessage(Activity activity)
        {
            Activity = activity ?? throw new ArgumentNullException(nameof(activity));
            Text = activity.Text ?? string.Empty;
            From = new BotChatUser(activity.From);
            // An activity without a timestamp is stamped with the current time.
            TimestampUtc = (activity.Timestamp ?? DateTimeOffset.UtcNow).UtcDateTime;
            // The activity itself is changed, with null attachments replaced by an empty list. The
            // property is a separate list copied from it.
            activity.Attachments = activity.Attachments ?? new List<Attachment>();
            Attachments = activity.Attachments.ToList();
        }

        public Activity Activity { get; }

        public string Text { get; set; }

        public BotChatUser From { get; }

        public DateTime TimestampUtc { get; }

        public List<Attachment> Attachments { get; }

        public object Value => Activity.Value;

        /// <summary>
        /// Adds the text of the card attachments to the message text, as markdown, so the message reads as typed.
        /// </summary>
        public string GetAttachmentTextAsMarkdown()
        {
            var sb = new StringBuilder(Text);
            foreach (var attachment in Attachments.Where(a => a.Content != null))
            {
                // Content that is not already JSON is serialized to a JToken so it can be queried.
                var content = attachment.Content as JToken ?? JToken.FromObject(attachment.Content);
                var title = content.SelectToken("title")?.ToString();
                if (!string.IsNullOrEmpty(title))
                {
                    sb.AppendLine().Append("**").Append(title).Append("**");
                }

                // "$..text" finds every property named text at any depth. For example, a card
                // titled "Order" with text blocks "A" and "B" appends "**Order**", then "A" and
                // "B", each on its own line.
                foreach (var text in content.SelectTokens("$..text"))
                {
                    sb.AppendLine().Append(text);
                }
            }

            // Overwrites Text, so a second call appends the card text again.
            Text = sb.ToString().Trim();
            return Text;
        }
    }
}
