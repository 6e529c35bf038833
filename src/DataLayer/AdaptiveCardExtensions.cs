/*
 * Provides Adaptive Card helpers for the bot layer: wrapping a card in a Bot Framework attachment,
 * and searching a card's body for the first element that satisfies a predicate.
 */
using System.Collections.Generic;
using System.Linq;
using AdaptiveCards;
using Microsoft.Bot.Schema;

namespace DataLayer
{
    public static class AdaptiveCardExtensions
    {
        public static Attachment ToAttachment(this AdaptiveCard ac)
        {
            return new Attachment(AdaptiveCard.ContentType, null, ac, null, null);
        }

        /// <summary>
        /// Searches breadth-first, so every top-level body element is tested before any nested one;
        /// a null card yields null, and null is also returned when nothing matches.
        /// </summary>
        public static AdaptiveElement FindFirstElement(this AdaptiveCard card, System.Func<AdaptiveElement, bool> predicate)
        {
            if (card == null)
            {
                return null;
            }

            var queue = new Queue<AdaptiveElement>(card.Body);

            while (queue.Count > 0)
            {
                var el = queue.Dequeue();
                if (predicate(el))
                {
                    return el;
                }

                // Only containers and column sets are opened up; any other element type is treated
                // as a leaf, so anything nested inside it is never visited.
                if (el is AdaptiveContainer container)
                {
                    foreach (var child in container.Items)
                    {
                        queue.Enqueue(child);
                    }
                }
                else if (el is AdaptiveColumnSet columnSet)
                {
                    foreach (var child in columnSet.Columns.SelectMany(c => c.Items))
                    {
                        queue.Enqueue(child);
                    }
                }
            }

            return null;
        }
    }
}
