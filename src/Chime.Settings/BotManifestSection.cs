namespace Chime.Settings
{
    /// <summary>
    /// Links written into the Teams app manifests of the queue bots (ChimeSettings.BotManifest).
    /// </summary>
    public class BotManifestSection
    {
        public string WebsiteUrl { get; set; } = string.Empty;

        public string PrivacyUrl { get; set; } = string.Empty;

        public string TermsOfUseUrl { get; set; } = string.Empty;
    }
}
