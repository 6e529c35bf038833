namespace Chime.Settings
{
    /// <summary>
    /// Settings of the virtual agent plug-ins (ChimeSettings.VirtualAgent).
    /// </summary>
    public class VirtualAgentSection
    {
        /// <summary>Whether virtual agents are loaded.</summary>
        public bool EnableVirtualAgents { get; set; }

        /// <summary>How long loading one virtual agent may take, in milliseconds.</summary>
        public int VirtualAgentLoadTimeout { get; set; } = 30000;
    }
}
