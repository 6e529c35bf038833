/*
 * Turns a TextResourceValue into the shape that a bot activity expects: either plain text, or a
 * single card attachment with empty text. Adaptive cards are parsed, any parser warnings are
 * logged, and the first Submit action gets the session ID merged into its data. An unknown content
 * type throws InvalidOperationException.
 */
using System;
using System.Linq;
using System.Net.Http;
using AdaptiveCards;
using log4net;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Queue
{
    /// <summary>
    /// In order to create a new bot activity, must pass in a series of strings or a series of attachements
    /// This class resolves a TextResourceValue into a format that fills 1 requirement or the other.
    /// 
    /// </summary>
    public class RenderedTextResource
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string Text { get; }
        public Attachment[] Attachments { get; }

        /// <summary>
        /// A sessionID of zero or below, including the default -1, leaves the Submit action data
        /// without a SessionId.
        /// </summary>
        public RenderedTextResource(TextResourceValue resource, int sessionID = -1)
        {
            switch (resource.ContentType)
            {
                case "text/plain":
                    Text = resource.Text;
                    Attachments = null;
                    break;
                case "application/vnd.microsoft.card.adaptive":
                    try
                    {
                        AdaptiveCardParseResult result = AdaptiveCard.FromJson(resource.Text);
                        if (result.Warnings.Any())
                        {
                            Log.Warn(result.Warnings.Aggregate(string.Empty, (s, warning) => $"{s}{warning.Code}: {warning.Message}\r\n"));
                        }

                        AdaptiveCard card = result.Card;

                        // Customize any outgoing Submit buttons by adding session ID.
                        AdaptiveAction action = card.Actions.FirstOrDefault(a => a is AdaptiveSubmitAction);
                        if (action != null)
                        {
                            AdaptiveSubmitAction submitAction = action as AdaptiveSubmitAction;
                            if (submitAction != null)
                            {
                                string json = submitAction.DataJson;                                
                                var data = new System.Collections.Generic.Dictionary<string, object>();
                                // Empty or missing action data starts from an empty dictionary, so
                                // the result is at least {"SessionId":n} when a session ID is
                                // given.
                                if (!string.IsNullOrEmpty(json))
                                {
                                    data = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, object>>(json);
                                }

                                if (sessionID > 0)
                                {
                                    data["SessionId"] = sessionID;
                                }

                                // Reassign.
                                submitAction.DataJson = JsonConvert.SerializeObject(data);
                            }
                        }

                        Attachment attachment = card.ToAttachment();

                        Text = string.Empty;
                        Attachments = new[] { attachment };
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Error creating text resource value for {resource.Type.ToString()}: original text:\r\n\t{resource.Text}", ex);

                        // When the card fails to parse or convert, the raw JSON is sent as plain
                        // text instead of dropping the message.
                        Text = resource.Text;
                        Attachments = null;
                    }
                    break;
                case "application/vnd.microsoft.card.hero":
                    try
                    {
                        var card = JsonConvert.DeserializeObject<HeroCard>(resource.Text);

                        Text = string.Empty;
                        Attachments = new[] { card.ToAttachment() };
                    }
                    catch (Exception ex)
                    {
                        // When the hero card fails to parse, the error is logged and Text and
                        // Attachments both stay null.
                        Log.Error(($"Session {sessionID}: Exception in " + ex.TargetSite.Name), ex);
                    }
                    break;
                default:
                    throw new InvalidOperationException($"Unrecognized contentType={resource.ContentType}");
            }
        }
    }

}
