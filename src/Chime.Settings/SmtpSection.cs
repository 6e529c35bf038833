using System.Collections.Generic;
using System.Xml.Serialization;
using Chime.Utils;

namespace Chime.Settings
{
    /// <summary>
    /// Settings of outgoing mail (ChimeSettings.Smtp). Mail is off while <see cref="SmtpServer"/> is empty.
    /// </summary>
    public class SmtpSection
    {
        /// <summary>SMTP server host name; empty for no mail.</summary>
        public string SmtpServer { get; set; } = string.Empty;

        /// <summary>SMTP server port.</summary>
        public int SmtpPort { get; set; } = 25;

        /// <summary>Whether the connection uses TLS.</summary>
        public bool SmtpUseSSL { get; set; }

        /// <summary>SMTP account name.</summary>
        public string SmtpUsername { get; set; } = string.Empty;

        /// <summary>SMTP account password, encrypted (SimplerAES); set it with SimplerAES.Encrypt.</summary>
        public string SmtpPassword { get; set; } = string.Empty;

        /// <summary>The SMTP account password decrypted.</summary>
        [XmlIgnore]
        public string SmtpPasswordClear => new SimplerAES().TryDecrypt(SmtpPassword, "SMTP password");

        /// <summary>From address of the mail Chime sends.</summary>
        public string SmtpSenderAddress { get; set; } = string.Empty;

        /// <summary>Further addresses that get Chime's error mail.</summary>
        public List<string> SmtpAdditionalRecipients { get; set; } = new List<string>();

        /// <summary>Whether error mail goes to the Chime administrators.</summary>
        public bool SmtpSendErrorsToAdmins { get; set; }

        /// <summary>Whether error mail goes to the maker's support.</summary>
        public bool SmtpSendErrorsToSupport { get; set; }
    }
}
