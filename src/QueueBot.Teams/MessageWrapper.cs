using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AdaptiveCards;
using DataLayer;
using DataLayer.DTOs.Queue;
using Microsoft.Bot.Schema;

namespace QueueBot.Teams
{
    /// <summary>
    /// Merges message text and plain attachment cards into one template card placed first in the
    /// attachment list.
    /// </summary>
    public class MessageWrapper
    {
        /// <summary>
        /// Regex that attempts to match Markdown-style link syntax:
        /// [link text](http://www.asdf.com)
        /// </summary>
        private static readonly Regex LinkRegex = new Regex(@"\[.*\]\(.*\)", RegexOptions.Compiled);

        public static void WrapMessageWithTemplate(string text, TextResourceValue wrapper, List<Attachment> attachments,
            string containerId)
        {
            text = MarkdownEscape(text);

            var card = wrapper.MakeCard();
            // Reuses the template's container with this id, otherwise appends a new one at the end
            // of the card body.
            var container = card.FindFirstElement(e => e is AdaptiveContainer && e.Id == containerId) as AdaptiveContainer;
            if (container == null)
            {
                container = new AdaptiveCards.AdaptiveContainer() {Id = containerId};
                card.Body.Add(container);
            }

            // With text, every existing attachment is kept and the wrapped card goes in front of
            // them.
            if (!string.IsNullOrEmpty(text))
            {
                container.Items.Add(new AdaptiveTextBlock(text) {Wrap = true});
                attachments.Insert(0, card.ToAttachment());
            }
            else if (attachments.Count > 0) //We don't want to wrap a single attachment unless there is a message to go with it
            {
                var attachmentsWrapped = new List<Attachment>();

                foreach(var attatchment in attachments)
                {
                    var messageCard = attatchment.Content as AdaptiveCard;
                    // Cards with submit or open-URL actions stay separate, because merging copies
                    // only Body and those actions would be lost.
                    if (messageCard != null && !messageCard.Actions.Any(a => a is AdaptiveSubmitAction || a is AdaptiveOpenUrlAction))
                    {
                        // The new container holds the same Body list object as the source card,
                        // not a copy.
                        container.Items.Add(new AdaptiveContainer() { Items = messageCard.Body });
                        attachmentsWrapped.Add(attatchment);
                    }
                }

                // Removal waits until after the loop because changing a list during foreach
                // throws.
                foreach (var wrapped in attachmentsWrapped) attachments.Remove(wrapped);

                // The card is only added when a merged container or non-empty text block exists.
                if (container.Items.Any() && HasContents(container.Items))
                    attachments.Insert(0, card.ToAttachment());
            }
        }
        public static string MarkdownEscape(string text)
        {
            #region Best Practices
            // Teams does not conform well when you backslash everything, e.g.:
            //   **asdfasdf** Teams won't see this as BOLD, so some things should avoid backslashing, or maybe even based
            //   on a regex 'look before you leap'
            //
            // also, it might be better not to backslash what code blocks are already backslash-things, otherwise
            // we can't show a double backslash
            //
            // I think we pretty well handle the clean cases but, you might need some cleverness for testing all the kinds
            // of markdown sent these days and their expected behavior
            #endregion

            if (string.IsNullOrEmpty(text))
            {
                // Null and empty input come back unchanged.
                return text;
            }

            // when we support markdown links dont backslash-escape it because it would
            // ruin the user experience - hyperlinks would be messed up
            if (LinkRegex.IsMatch(text))
                return text;

            // Backslashes must be doubled first, or the backslashes added below would be doubled
            // too. With this order "*" becomes "\*". The other way it would become "\\*".
            text = text?.Replace("\\", "\\\\");
            text = text?.Replace("*", "\\*");
            text = text?.Replace("_", "\\_");
            text = text?.Replace("[", "\\[");
            text = text?.Replace("]", "\\]");
            text = text?.Replace("(", "\\(");
            text = text?.Replace(")", "\\)");
            text = text?.Replace("<", "\\<");
            text = text?.Replace(">", "\\>");
            text = text?.Replace("#", "\\#");
            text = text?.Replace("+", "\\+");
            text = text?.Replace("-", "\\-");
            text = text?.Replace("`", "\\`");
            return text;
        }

        /// <summary>
        /// True on the first text block with text or on any container, even an empty one. Other
        /// element types never count.
        /// </summary>
        private static bool HasContents(List<AdaptiveElement> items)
        {
            foreach (var item in items)
            {
                var block = item as AdaptiveTextBlock;
                if (block != null && !string.IsNullOrEmpty(block.Text))
                    return true;

                if (item is AdaptiveContainer)
                    return true;
            }

            return false;
        }
    }
}
