namespace Chime.Settings
{
    /// <summary>
    /// Settings of the Azure AD application (ChimeSettings.Directory.AzureAD).
    /// </summary>
    public class AzureADSection
    {
        /// <summary>Address of the Azure AD sign-in service (authority host), without the tenant.</summary>
        public string AuthorityHost { get; set; } = "https://login.microsoftonline.com";

        /// <summary>Application (client) ID.</summary>
        public string AzureADClientID { get; set; } = string.Empty;

        /// <summary>Client secret (used when <see cref="UseCertificate"/> is off).</summary>
        public string AzureADSecret { get; set; } = string.Empty;

        /// <summary>Directory (tenant) ID.</summary>
        public string AzureADTenantID { get; set; } = string.Empty;

        /// <summary>Tenant name (e.g. contoso.onmicrosoft.com).</summary>
        public string AzureADTenantName { get; set; } = string.Empty;

        /// <summary>Whether users of other tenants may sign in.</summary>
        public bool IsAzureADMultiTenant { get; set; }

        /// <summary>Whether the application authenticates with a certificate instead of the secret.</summary>
        public bool UseCertificate { get; set; }

        /// <summary>Thumbprint of that certificate.</summary>
        public string CertificateThumbprint { get; set; } = string.Empty;

        /// <summary>Address of Microsoft Graph's beta API.</summary>
        public string GraphBetaApiEndpoint { get; set; } = "https://graph.microsoft.com/beta";

        /// <summary>User on whose behalf online meetings are created.</summary>
        public string OnlineMeetingCreatorUsername { get; set; } = string.Empty;
    }
}
