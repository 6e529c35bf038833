using Chime.Enums;

namespace Chime.Settings
{
    /// <summary>
    /// Settings of the user directory (ChimeSettings.Directory).
    /// </summary>
    public class DirectorySection
    {
        /// <summary>The directory service used (Microsoft Graph).</summary>
        public DirectoryServiceKind AuthenticationType { get; set; } = DirectoryServiceKind.GraphAPI;

        /// <summary>The Azure AD application Chime signs in and reads the directory with.</summary>
        public AzureADSection AzureAD { get; set; } = new AzureADSection();
    }
}
