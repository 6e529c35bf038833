/*
 * Turns bot message content into Adaptive Cards and displayable HTML. Hero cards are mapped onto
 * Adaptive Cards, as objects or as JSON, and rendered through one shared HTML renderer.
 * RenderDisplayText first pulls an "@{...}" block out of the text with FindCodeBlock, then renders
 * the rest according to the resource's content type, and prefixes the block as preformatted HTML.
 * Parse or render failures are logged, and the remaining raw text is returned instead.
 */
using System;
using System.Linq;
using System.Reflection;
using AdaptiveCards;
using AdaptiveCards.Rendering;
using AdaptiveCards.Rendering.Html;
using Chime.Enums;
using Chime.Settings;
using DataLayer.DTOs.Queue;
using Newtonsoft.Json;
using log4net;
using Microsoft.Bot.Schema;

namespace DataLayer
{
    public static class MessageUtilities
    {
        #region Debugging

        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        /// <summary>
        /// Shared by every render; the host config gives the monospace font style an explicit
        /// family and leaves the default style empty.
        /// </summary>
        private static readonly AdaptiveCardRenderer CardRenderer = new AdaptiveCardRenderer
        {
            HostConfig = new AdaptiveHostConfig
            {
                FontTypes = new FontTypesConfig
                {
                    Default = new FontStyleConfig(),
                    Monospace = new FontStyleConfig { FontFamily = "monospace" }
                }
            }
        };

        /// <summary>
        /// Maps title to a large bold block, subtitle to a medium block and text to a plain block,
        /// each wrapping and each skipped when null or empty; every button becomes a submit action
        /// whose Id is the string form of the button's value.
        /// </summary>
        public static AdaptiveCards.AdaptiveCard ConvertHeroCardToAdaptiveCard(this HeroCard card)
        {
            var adaptiveCard = new AdaptiveCards.AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
            if (!string.IsNullOrEmpty(card.Title)) adaptiveCard.Body.Add(new AdaptiveCards.AdaptiveTextBlock(card.Title) { Size = AdaptiveTextSize.Large, Weight = AdaptiveCards.AdaptiveTextWeight.Bolder, Wrap = true });
            if (!string.IsNullOrEmpty(card.Subtitle)) adaptiveCard.Body.Add(new AdaptiveCards.AdaptiveTextBlock(card.Subtitle) { Size = AdaptiveCards.AdaptiveTextSize.Medium, Wrap = true });
            if (!string.IsNullOrEmpty(card.Text)) adaptiveCard.Body.Add(new AdaptiveCards.AdaptiveTextBlock(card.Text) { Wrap = true });
            if (card.Buttons != null)
            {
                foreach (var action in card.Buttons)
                {
                    adaptiveCard.Actions.Add(new AdaptiveSubmitAction { Title = action.Title, Id = action.Value.ToString() });
                }
            }
            return adaptiveCard;
        }

        /// <summary>
        /// Produces the same layout as ConvertHeroCardToAdaptiveCard but returns it serialized, so
        /// the two mappings have to be kept in step.
        /// </summary>
        public static string ConvertHeroCardToAdaptiveCardJson(this HeroCard card)
        {
            var adaptiveCard = new AdaptiveCards.AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
            if (!string.IsNullOrEmpty(card.Title)) adaptiveCard.Body.Add(new AdaptiveTextBlock(card.Title) { Size = AdaptiveTextSize.Large, Weight = AdaptiveCards.AdaptiveTextWeight.Bolder, Wrap = true });
            if (!string.IsNullOrEmpty(card.Subtitle)) adaptiveCard.Body.Add(new AdaptiveTextBlock(card.Subtitle) { Size = AdaptiveCards.AdaptiveTextSize.Medium, Wrap = true });
            if (!string.IsNullOrEmpty(card.Text)) adaptiveCard.Body.Add(new AdaptiveTextBlock(card.Text) { Wrap = true });
            if (card.Buttons != null)
            {
                foreach (var action in card.Buttons)
                {
                    adaptiveCard.Actions.Add(new AdaptiveSubmitAction { Title = action.Title, Id = action.Value.ToString() });
                }
            }
            return adaptiveCard.ToJson();
        }

        public static string RenderDisplayText(this TextResourceValue resource)
        {
            var d = resource.Text;
            // Example: "Hi @{x}" gives the block "@{x}", leaving "Hi " to render, and the
            // plain-text path returns "<pre><code>@{x}</code></pre>Hi ". Replace removes every
            // copy of the block, not just the first.
            var codeBlock = FindCodeBlock(d);
            if (!string.IsNullOrEmpty(codeBlock))
            {
                d = d.Replace(codeBlock, string.Empty);
                codeBlock = "<pre><code>" + codeBlock + "</code></pre>";
            }
            if (resource.ContentType == HeroCard.ContentType)
            {
                try
                {
                    // The hero card is converted to Adaptive Card JSON and parsed back before
                    // rendering; if any step throws, the error is logged and control falls through
                    // to the later checks and finally to the raw text.
                    var heroCard = JsonConvert.DeserializeObject<HeroCard>(d);
                    var adaptiveCardJson = ConvertHeroCardToAdaptiveCardJson(heroCard);
                    var adaptiveCard = AdaptiveCards.AdaptiveCard.FromJson(adaptiveCardJson).Card;
                    var renderedCard = CardRenderer.RenderCard(adaptiveCard);
                    return codeBlock + renderedCard.Html;
                }
                catch (Exception ex)
                {
                    Log.Error("Exception in " + ex.TargetSite.Name, ex);
                }
            }
            if (resource.ContentType == AdaptiveCard.ContentType)
            {
                try
                {
                    var parseResult = AdaptiveCards.AdaptiveCard.FromJson(d);
                    // Warnings do not stop rendering; they are joined into one log entry, one code
                    // and message per line.
                    if (parseResult.Warnings.Any())
                    {
                        Log.Warn(parseResult.Warnings.Aggregate(string.Empty, (s, warning) => $"{s}{warning.Code}: {warning.Message}\r\n"));
                    }
                    var card = parseResult.Card;
                    if (card != null)
                    {
                        var renderedAc = CardRenderer.RenderCard(card);
                        return codeBlock + renderedAc.Html;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn($"{nameof(RenderDisplayText)}(): Error rendering text resource ID={resource.Id} Type={resource.Name}\r\nCardJson={d}",
                        ex);
                }
            }
            // Reached for other content types, for a null parsed card, and after any logged
            // failure; the code block has already been removed from this text.
            return codeBlock + d;
        }

        /// <summary>
        /// Returns the first "@{" block through its matching closing brace, an empty string when
        /// there is none, or the whole text when the braces never balance, in which case
        /// RenderDisplayText treats all of it as code.
        /// </summary>
        public static string FindCodeBlock(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            int index = text.IndexOf("@{", StringComparison.Ordinal);
            if (index == -1)
            {
                return string.Empty;
            }

            int startIndex = index + "@{".Length;
            int balance = 0;
            int endIndex = -1;
            bool isString = false;

            for (int i = startIndex; i < text.Length; i++)
            {
                // Each double quote toggles string mode, so braces between quotes do not count
                // toward the balance.
                if (text[i] == '\"') isString = !isString;

                if (text[i] == '{' && !isString) balance++;
                if (text[i] == '}' && !isString) balance--;

                // Balance starts at zero just after the opening brace, so -1 marks the brace that
                // closes it; for "a @{ b {c} } d" this is position 11 and the result is "@{ b {c}
                // }".
                if (balance == -1)
                {
                    endIndex = i + 1;
                    break;
                }
            }

            if (endIndex == -1)
            {
                return text;
            }

            return text.Substring(index, (endIndex - index));
        }
    }
}
