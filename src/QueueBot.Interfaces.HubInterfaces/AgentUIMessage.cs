/*
 * Converts a Bot Framework activity into a chat entry for the agent UI. The constructor copies the
 * timestamp and numeric ID and resolves a display name: the sender's name first, then a bot's
 * queue name, then the raw sender ID. It keeps any hero or adaptive card as adaptive card JSON,
 * and builds the message body as HTML from the first usable attachment, rendered through one
 * shared renderer. HtmlTagExtensions supplies the recursive class search used to patch open-URL
 * buttons in that HTML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Bot.Schema;
using Chime.Enums;
using DataLayer.DTOs.Alert;
using Newtonsoft.Json;
using AdaptiveCards.Rendering;
using AdaptiveCards.Rendering.Html;
using AdaptiveCards;
using log4net;
using System.Reflection;
using System.Net;
using Microsoft.Bot.Schema.Teams;

namespace QueueBot.Interfaces.HubInterfaces
{
    public class AgentUIMessage
    {
        static readonly ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One renderer shared by every instance and configured once in the static constructor;
        /// GetMessage renders all cards through it.
        /// </summary>
        static readonly AdaptiveCardRenderer Renderer;

        /// <summary>
        /// The host config sets only font types, mapping the monospace style to the CSS family
        /// "monospace".
        /// </summary>
        static AgentUIMessage()
        {
            Renderer = new AdaptiveCardRenderer();
            Renderer.HostConfig = new AdaptiveHostConfig()
            {
                FontTypes = new FontTypesConfig()
                {
                    Default = new FontStyleConfig(),
                    Monospace = new FontStyleConfig() { FontFamily = "monospace" }
                }
            };
        }

        public int ID { get; set; }
        public string Message { get; set; }
        public string CardJson { get; set; }
        /// <summary>
        /// True only when GetCard found a hero or adaptive card attachment, since it leaves
        /// CardJson null otherwise.
        /// </summary>
        public bool IsCard { get { return !string.IsNullOrEmpty(CardJson); } }
        public string Name { get; set; }
        public DateTimeOffset TimestampUTC { get; set; }

        /// <summary>
        /// Parameter-less constructor for serialization
        /// </summary>
        public AgentUIMessage() { }

        /// <summary>
        /// Fills every display field from one activity; botIds and queueNames are needed only when
        /// the sender has no name and its ID marks a bot.
        /// </summary>
        public AgentUIMessage(Activity activity, IEnumerable<QueueLoginCredentials> botIds, IReadOnlyDictionary<int,string> queueNames)
        {
            // A null activity timestamp falls back to the current UTC time.
            TimestampUTC = activity.Timestamp ?? DateTimeOffset.UtcNow;
            // IDs that do not parse as int become 0, e.g. "42" gives 42 but "abc" gives 0.
            ID = int.TryParse(activity.Id, out int res) ? res : 0;
            Name = GetSenderName(botIds, queueNames, activity.From);
            Message = GetMessage(activity);
            CardJson = GetCard(activity);
        }

        /// <summary>
        /// Returns adaptive card JSON for the first hero or adaptive card attachment, skipping
        /// other content types; without such an attachment it returns null.
        /// </summary>
        private static string GetCard(Activity activity)
        {
            if (activity.Attachments.Any())
            {
                foreach (var attachment in activity.Attachments)
                {
                    string cardJson = string.Empty;
                    bool cardFound = false;

                    if (attachment.ContentType == HeroCard.ContentType)
                    {
                        // Content may already be a HeroCard object or some other value whose
                        // string form is JSON, which is then deserialized.
                        var heroCard = attachment.Content as HeroCard ?? JsonConvert.DeserializeObject<HeroCard>(attachment.Content.ToString());
                        cardJson = DataLayer.MessageUtilities.ConvertHeroCardToAdaptiveCardJson(heroCard);
                        cardFound = true;
                    }
                    else if (attachment.ContentType == AdaptiveCard.ContentType)
                    {
                        // The same two forms are handled for adaptive cards; FromJson returns a
                        // parse result whose Card is used.
                        var adaptiveCard = attachment.Content as AdaptiveCard ?? AdaptiveCard.FromJson(attachment.Content.ToString()).Card;
                        cardJson = adaptiveCard.ToJson();
                        cardFound = true;
                    }

                    if (cardFound)
                        return cardJson;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the HTML body from the attachments in order, returning on the first one that
        /// renders; with no attachments it returns the plain text.
        /// </summary>
        private static string GetMessage(IMessageActivity activity)
        {
            if (activity.Attachments.Any())
            {
                foreach (var attachment in activity.Attachments)
                {
                    string cardJson = string.Empty;
                    bool cardFound = false;

                    if (attachment.ContentType == HeroCard.ContentType)
                    {
                        var heroCard = attachment.Content as HeroCard ?? JsonConvert.DeserializeObject<HeroCard>(attachment.Content.ToString());
                        cardJson = DataLayer.MessageUtilities.ConvertHeroCardToAdaptiveCardJson(heroCard);
                        cardFound = true;
                    }
                    else if (attachment.ContentType == AdaptiveCard.ContentType)
                    {
                        var adaptiveCard = attachment.Content as AdaptiveCard ?? AdaptiveCard.FromJson(attachment.Content.ToString()).Card;
                        cardJson = adaptiveCard.ToJson();
                        cardFound = true;
                    }

                    if (cardFound)
                    {
                        try
                        {
                            // The JSON built above is parsed back so that hero and adaptive cards
                            // both render through the same path.
                            AdaptiveCardParseResult adaptiveCard = AdaptiveCard.FromJson(cardJson);

                            var renderedCard = Renderer.RenderCard(adaptiveCard.Card);

                            //if the card has an open url button, add onclick to the button for it to open in a new tab
                            var btns = renderedCard.Html.FindChildren("ac-action-openUrl");
                            // Open-URL buttons get an onclick that opens their data-ac-url in a
                            // new tab.
                            foreach (var item in btns)
                            {
                                item.Attributes["onclick"] = "window.open(" + JsonConvert.ToString(item.Attributes["data-ac-url"], '\'', StringEscapeHandling.EscapeHtml) + ", '_blank')";
                            }

                            return renderedCard.Html.ToString();
                        }
                        catch (Exception e)
                        {
                            // A failed render is logged and the loop moves on to the next
                            // attachment instead of failing the whole message.
                            Log.Error("Exception in " + e.TargetSite.Name, e);
                            continue;
                        }
                    }
                    else if (attachment.ContentType.Contains("image/"))
                    {
                        // Image attachments show as a link plus an inline image; the URL and name
                        // are HTML-encoded before going into attributes and text.
                        return "<div><a href=\"" + WebUtility.HtmlEncode(attachment.ContentUrl) + "\" target=\"_blank\">" + WebUtility.HtmlEncode(attachment.Name) + "</a><br/><img src=\"" + WebUtility.HtmlEncode(attachment.ContentUrl) + "\" alt=\"" + WebUtility.HtmlEncode(attachment.Name) + "\"></img></div>";
                    }
                    else
                    {
                        // Any other attachment type returns a plain link at once, so attachments
                        // after it are never looked at.
                        return "<div><a href=\"" + WebUtility.HtmlEncode(attachment.ContentUrl) + "\" target=\"_blank\">" + WebUtility.HtmlEncode(attachment.Name) + "</a></div>";
                    }
                }
                // Reached only when every attachment was a card that failed to render; the
                // activity text is used instead.
                return activity.Text;
            }
            return activity.Text;
        }

        /// <summary>
        /// The sender's own name wins; otherwise an ID with the "28:" prefix is looked up among the
        /// bot credentials to show its queue's name.
        /// </summary>
        private static string GetSenderName(IEnumerable<QueueLoginCredentials> botIds, IReadOnlyDictionary<int, string> queueNames, ChannelAccount sender)
        {
            if (sender.Name != null)
            {
                return sender.Name;
            }
            else if (sender.Id.StartsWith("28:")) //is a bot
            {
                // Strips the 3-character prefix before matching, ignoring case, e.g. "28:abc"
                // matches BotId "ABC", whose QueueId 5 maps to the name in queueNames[5].
                var botId = sender.Id.Substring(3);
                var bot = botIds.FirstOrDefault(b => string.Equals(b.BotId, botId, StringComparison.OrdinalIgnoreCase));
                if (bot != null && bot.QueueId.HasValue)
                {
                    if (queueNames.TryGetValue(bot.QueueId.Value, out string queueName))
                    {
                        return queueName;
                    }
                }

                // An unknown bot, a bot with no queue, or a queue ID missing from the map returns
                // the full ID, prefix included.
                return sender.Id;
            }

            return sender.Id;
        }
    }

    public static class HtmlTagExtensions
    {
        /// <summary>
        /// Collects every descendant carrying the class, depth first: first the direct children
        /// that match, then the matches inside each child in turn.
        /// </summary>
        public static IEnumerable<HtmlTag> FindChildren(this HtmlTag renderedHtml, string className)
        {
            // The tag passed in is never tested itself, only its descendants.
            List<HtmlTag> matches = renderedHtml.Children.Where(c => c.Classes.Contains(className)).ToList();

            foreach (var item in renderedHtml.Children)
            {
                matches.AddRange(FindChildren(item, className));
            }

            return matches;
        }
    }
}
