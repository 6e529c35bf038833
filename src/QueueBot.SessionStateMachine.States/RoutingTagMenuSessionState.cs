/*
 * Builds the Adaptive Card that asks the seeker to pick a routing tag. The card has an optional
 * header, the prompt, a choice input listing the tags and one submit button, and its card version
 * comes from the engine settings.
 */
using AdaptiveCards;
using Chime.Settings;
using System.Collections.Generic;
using System.Linq;

namespace QueueBot.SessionStateMachine.States
{
    /// <summary>
    /// The routing tag menu: a card asking the seeker to pick one of the queue's routing tags.
    /// </summary>
    public static class RoutingTagMenuSessionState
    {
        public static AdaptiveCard BuildMenuCard(string prompt, string header, string submitLabel, Dictionary<int, string> routingTags)
        {
            var card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
            if (!string.IsNullOrEmpty(header))
            {
                card.Body.Add(new AdaptiveTextBlock(header) { Wrap = true });
            }
            // A null prompt becomes an empty text block, so the prompt block is always added.
            card.Body.Add(new AdaptiveTextBlock(prompt ?? string.Empty) { Wrap = true });
            var choiceSet = new AdaptiveChoiceSetInput
            {
                Id = "routingtag",
                Choices = (routingTags ?? new Dictionary<int, string>()).OrderBy(t => t.Key).Select(t => new AdaptiveChoice { Title = t.Value, Value = t.Value }).ToList()
            };
            card.Body.Add(choiceSet);
            // A null or empty label falls back to "Submit".
            card.Actions = new List<AdaptiveAction> { new AdaptiveSubmitAction { Title = string.IsNullOrEmpty(submitLabel) ? "Submit" : submitLabel } };
            return card;
        }
    }
}
