/*
 * Moves the text analytics endpoint and subscription key between ChimeSettings and this model. It
 * can also test those values with a live sentiment call.
 */
using System.Threading.Tasks;
using Chime.Settings;
using DataLayer.TextAnalytics;

namespace ChimeSH.Model.Admin
{
    public class TextAnalyticsSettingsModel
    {
        public TextAnalyticsSettingsModel()
        {
        }

        public string EndpointUrl { get; set; }
        public string SubscriptionKey { get; set; }

        public static TextAnalyticsSettingsModel FromSettings()
        {
            return new TextAnalyticsSettingsModel
            {
                EndpointUrl = ChimeSettings.TextAnalytics.TextAnalyticsEndpoint,
                SubscriptionKey = ChimeSettings.TextAnalytics.TextAnalyticsSubscriptionKey
            };
        }
        
        public void SaveToSettings()
        {
            ChimeSettings.TextAnalytics.TextAnalyticsSubscriptionKey = SubscriptionKey;
            ChimeSettings.TextAnalytics.TextAnalyticsEndpoint = EndpointUrl;
            // Both values are assigned before Save, so a single save persists them together.
            ChimeSettings.Save();
        }

        public async Task<bool> TestAnalyticsSettings()
        {
            var tas = new TextAnalyticsService();
            // Uses this model's own values rather than the saved settings, so input can be tested
            // before it is saved.
            var score = await tas.GetSentiment(this.SubscriptionKey, this.EndpointUrl, "hello", "en-US");
            // Any nonzero score counts as success; a score of exactly zero returns false.
            return score != 0;
        }
    }
}
