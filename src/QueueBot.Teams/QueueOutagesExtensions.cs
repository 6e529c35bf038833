using AdaptiveCards;
using DataLayer.DTOs;
using Chime.Settings;

namespace QueueBot.Teams
{
    /// <summary>
    /// Extension methods for <see cref="QueueOutage"/>
    /// </summary>
    public static class QueueOutagesExtensions
    {
        // AdaptiveCards implemented our extension from their sample in November 2018
        // This defines a DATE and TIME string format for the Adaptive Card to let it know
        // how we want the date/time presented. The date must be presented in a UTC format.
        private const string AdaptiveCardIsoDate = "yyyy-MM-ddTHH:mm:ssZ"; //This should not be changed to use ChimeDateExtensions.ChimeDateMetaFormat due to incoporation of ChimeDateExtensions

        /// <summary>
        /// Converts a <see cref="QueueOutage"/> to a card.
        /// </summary>
        /// <param name="outage">The <see cref="QueueOutage"/> to use.</param>
        /// <returns>A string containing the resulting card in json format.</returns>
        public static string ToCardJson(this QueueOutage outage) => outage.ToCard().ToJson();

        /// <summary>
        /// Converts a <see cref="QueueOutage"/> to a card.
        /// </summary>
        /// <param name="outage">The <see cref="QueueOutage"/> to use.</param>
        /// <returns>An <see cref="AdaptiveCard"/> representation of the outage to display.</returns>
        public static AdaptiveCard ToCard(this QueueOutage outage)
        {
            // The version comes from settings, so the elements used here must be supported by that
            // version. A null outage throws on Title.
            var card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion)
            {
                Body =
                {
                    new AdaptiveTextBlock(outage.Title) { Weight = AdaptiveTextWeight.Bolder, Size = AdaptiveTextSize.Large, Wrap = true},
                    new AdaptiveTextBlock(outage.Body) { Wrap = true },
                }
            };

            var factSet = new AdaptiveFactSet();
            // A range needs both ends. If only one is set, it is ignored and CreatedTime is used
            // instead.
            if (outage.OutageStart != null && outage.OutageStop != null) //If we have both a start and stop time, present them as a time range
            {
                // Each value reads "{{DATE(..,SHORT)}} {{TIME(..)}}", and the client renders both
                // parts. Both times must be UTC.
                factSet.Facts.Add(new AdaptiveFact("From:", outage.OutageStart?.AdaptiveShortDate() + " " + outage.OutageStart?.AdaptiveTime()));
                factSet.Facts.Add(new AdaptiveFact("To:", outage.OutageStop?.AdaptiveShortDate() + " " + outage.OutageStop?.AdaptiveTime()));
            }
            else //Treat as the outage starting when it was reported
            {
                // CreatedTime has the same UTC requirement as the start and stop times.
                factSet.Facts.Add(new AdaptiveFact("From:", outage.CreatedTime.AdaptiveShortDate() + " " + outage.CreatedTime.AdaptiveTime()));
            }
            // The fact set is always added and always holds at least one fact, after the title and
            // body.
            card.Body.Add(factSet);

            return card;
        }
    }
}
