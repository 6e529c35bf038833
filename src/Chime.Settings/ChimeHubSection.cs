namespace Chime.Settings
{
    /// <summary>
    /// Settings of the ChimeHub relay (ChimeSettings.ChimeHub); off while empty.
    /// </summary>
    public class ChimeHubSection
    {
        /// <summary>Address of ChimeHub.</summary>
        public string ChimeHubUrl { get; set; } = string.Empty;

        /// <summary>This Chime's ID at ChimeHub.</summary>
        public string EngineID { get; set; } = string.Empty;

        /// <summary>Proxy used to reach ChimeHub.</summary>
        public string ChimeHubProxyAddress { get; set; } = string.Empty;

        /// <summary>User name for that proxy.</summary>
        public string ChimeHubProxyUsername { get; set; } = string.Empty;
    }
}
