/*
 * Represents one text resource shown to experts and seekers, with its type, text and content type.
 * Setting Type to a plain-only type (AlertFooter) sets PlainOnly and forces the content type to
 * "text/plain". MakeCard renders any of the three supported content types as an AdaptiveCard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using AdaptiveCards;
using Chime.DirectoryServices;
using Chime.Enums;
using Chime.Settings;
using DataLayer.Data;
using log4net;
using Microsoft.Bot.Schema;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Queue
{
    //Note: this is derived from TextResourceType
    /// <summary>
    /// The text shown in various places to the experts and seekers
    /// </summary>
    public class TextResourceValue
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Backing fields for Type and ContentType, whose setters enforce the plain-only rule.
        /// </summary>
        private TextResourceTypes _type;
        private string _contentType;
        /// <summary>
        /// Types whose content must always be "text/plain".
        /// </summary>
        private static readonly TextResourceTypes[] PlainOnlyTypes = { TextResourceTypes.AlertFooter };

        public int Id { get; set; }

        public TextResourceTypes Type // Id + Description
        {
            get { return _type; }
            set
            {
                _type = value;
                // Once PlainOnly is set, later ContentType assignments are also forced to
                // "text/plain". That holds whether ContentType is assigned before or after Type in
                // an initializer.
                if (PlainOnlyTypes.Contains(_type))
                {
                    PlainOnly = true;
                    ContentType = "text/plain";
                }
            }
        }

       /// <summary>
        /// A pretty name for the TextResourceType
        /// </summary>
        public string Name { get { return Type.ToString(); } }

        public string Text { get; set; }
        public bool PlainOnly { get; set; } // Data Entry
        public string ContentType                // Data Entry ('text/plain', 'application/vnd.microsoft.card.hero')
        {
            get { return _contentType; }
            // Any value is replaced with "text/plain" while PlainOnly is true.
            set { _contentType = PlainOnly ? "text/plain" : value; }
        }

        public string DisplayText { get; set; }     // Resolved text with tokens resolved (for text only) 

        [JsonIgnore]
        public bool IsBlank { get { return string.IsNullOrEmpty(Text); } }

        /// <summary>
        /// Shouldn't be using this one any longer because contentType is no longer ignored
        /// </summary>
        public static TextResourceValue PlainText(TextResourceTypes type, string text)
        {
            return new TextResourceValue { Type = type, ContentType = "text/plain", Text = text };
        }

        /// <summary>
        /// Plain text becomes a wrapping text block; adaptive JSON is parsed, falling back to an
        /// empty card when the result has no card. Hero JSON is converted, and a failed hero parse
        /// is logged and gives an empty card. An unknown content type, or any other exception, logs
        /// the text and rethrows it to the caller.
        /// </summary>
        public AdaptiveCard MakeCard()
        {
            try
            {
                if (ContentType == "text/plain")
                {
                    // The card version comes from the global engine settings, so all cards built
                    // here share that version.
                    var card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
                    card.Body.Add(new AdaptiveTextBlock(Text) {Wrap = true});
                    return card;
                }

                if (ContentType == "application/vnd.microsoft.card.adaptive")
                {
                    AdaptiveCardParseResult result = AdaptiveCard.FromJson(Text);
                    if (result.Warnings.Any())
                        Log.Warn(result.Warnings.Aggregate(string.Empty,
                            (s, warning) => $"{s}{warning.Code}: {warning.Message}\r\n"));

                    return result.Card ?? new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
                }

                if (ContentType == "application/vnd.microsoft.card.hero")
                {
                    try
                    {
                        var hero = JsonConvert.DeserializeObject<HeroCard>(Text);
                        return MessageUtilities.ConvertHeroCardToAdaptiveCard(hero);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Session {SessionID}: Exception in " + ex.TargetSite.Name, ex);
                        return new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
                    }
                }

                throw new InvalidOperationException($"Unrecognized contentType={ContentType}");
            }
            catch (Exception ex)
            {
                // Logs the raw text before the exception so the failing content can be found in
                // the log.
                Log.Error(Text);
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                throw;
            }
        }
    }
}
