namespace Chime.Settings
{
    /// <summary>
    /// Settings of the Text Analytics (sentiment) service (ChimeSettings.TextAnalytics); off while empty.
    /// </summary>
    public class TextAnalyticsSection
    {
        public string TextAnalyticsEndpoint { get; set; } = string.Empty;

        /// <summary>
        /// Hidden in the logged settings table because the name ends in Key.
        /// </summary>
        public string TextAnalyticsSubscriptionKey { get; set; } = string.Empty;
    }
}
