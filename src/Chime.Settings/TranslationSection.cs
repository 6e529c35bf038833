namespace Chime.Settings
{
    /// <summary>
    /// Settings of the Translator service (ChimeSettings.Translation); off while the key is empty.
    /// </summary>
    public class TranslationSection
    {
        /// <summary>Address that issues access tokens for the key.</summary>
        public string AuthTokenUrl { get; set; } = "https://api.cognitive.microsoft.com/sts/v1.0/issueToken";

        /// <summary>
        /// Empty turns translation off. Hidden in the logged settings table because the name ends
        /// in Key.
        /// </summary>
        public string SubscriptionKey { get; set; } = string.Empty;
    }
}
