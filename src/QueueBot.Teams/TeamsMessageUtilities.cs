/*
 * Turns a stored text resource into Teams message content based on its content type. Plain text
 * becomes the message text. Adaptive card and hero card JSON are parsed and added as attachments,
 * and the raw JSON is used as text if parsing fails. Any other content type leaves the message
 * unchanged.
 */
using AdaptiveCards;
using DataLayer;
using DataLayer.DTOs.Queue;
using log4net;
using Newtonsoft.Json;
using QueueBot.Base;
using QueueBot.Interfaces;
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Bot.Connector;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;

namespace QueueBot.Teams
{
    public static class TeamsMessageUtilities
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void AddResourceToMessage(TextResourceValue resource, IMessageActivity msg)
        {
            // Content types are compared exactly and are case-sensitive.
            if (resource.ContentType == "text/plain")
            {
                msg.Text = resource.Text;
            }
            else if (resource.ContentType == "application/vnd.microsoft.card.adaptive")
            {
                try
                {
                    var card = AdaptiveCard.FromJson(resource.Text);
                    // Warnings are logged, but the parsed card is still attached.
                    if (card.Warnings.Any())
                    {
                        Log.Warn(card.Warnings.Aggregate(string.Empty, (s, warning) => s + $"{warning.Code}: {warning.Message}\r\n"));
                    }
                    var attachment = card.Card.ToAttachment();
                    msg.Attachments.Add(attachment);
                }
                catch (AdaptiveSerializationException parseException)
                {
                    Log.Error($"Error parsing adaptive card with JSON:\r\n{resource.Text}", parseException);
                    // If the card JSON cannot be parsed, the raw JSON is shown as text, so the
                    // message still has content.
                    msg.Text = resource.Text;
                }
            }
            else if (resource.ContentType == "application/vnd.microsoft.card.hero")
            {
                try
                {
                    var heroCard = JsonConvert.DeserializeObject<HeroCard>(resource.Text);
                    msg.Attachments.Add(heroCard.ToAttachment());
                }
                catch (Exception ex)
                {
                    Log.Error($"Error parsing hero card with JSON:\r\n{resource.Text}", ex);
                    msg.Text = resource.Text;
                }
            }
        }
    }
}
