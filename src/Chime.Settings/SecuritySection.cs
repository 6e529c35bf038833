namespace Chime.Settings
{
    /// <summary>
    /// Security settings (ChimeSettings.Security).
    /// </summary>
    public class SecuritySection
    {
        /// <summary>Whether secure HTTP headers and CSRF checks are on.</summary>
        public bool EnableSecureHeaders { get; set; }
    }
}
