// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Bot.Schema
{
    /// <summary>
    /// This class lacks the library's Images and Tap properties, so a card built here can have
    /// neither.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy), ItemNullValueHandling = NullValueHandling.Ignore)]
    public class HeroCard
    {
        public const string ContentType = "application/vnd.microsoft.card.hero";

        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Text { get; set; }
        public IList<CardAction> Buttons { get; set; }

        public Attachment ToAttachment()
        {
            return new Attachment(ContentType, content: this);
        }
    }
}
