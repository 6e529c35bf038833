/*
 * Carries SMTP form values and copies them into the shared ChimeSettings.Smtp settings.
 * UpdateChimeSettings writes the server fields and then calls UpdateRecipientSettings, which can
 * also be called on its own to change only the recipient options.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.AccessControl;
using Chime;
using Chime.DirectoryServices;
using Chime.Settings;
using Chime.Utils;
using log4net;
using Nancy;

namespace ChimeSH.Model.Admin
{
	public class SaveSmtpSettingsModel
	{
		public SaveSmtpSettingsModel()
		{
			// Starts with an empty list, so a model built without any recipients hands an empty
			// list rather than null to the settings, unless a caller sets the property to null.
			AdditionalRecipients = new List<string>();
		}

		public bool sendToAdmins { get; set; }
		public bool sendToInstant { get; set; }
		public List<string> AdditionalRecipients { get; set; }
		public string host { get; set; }
		public int port { get; set; }
		public string username { get; set; }
		public string Sender { get; set; }
		public string pw { get; set; }
		public bool useSSL { get; set; }

        /// <summary>
        /// Set ChimeSettings
        /// The SMTP password is stored encrypted.
        /// </summary>
        public void UpdateChimeSettings()
		{
			ChimeSettings.Smtp.SmtpServer = host;
			ChimeSettings.Smtp.SmtpPort = port;
			ChimeSettings.Smtp.SmtpUsername = username;
			ChimeSettings.Smtp.SmtpSenderAddress = Sender;
			// When Constants.IsFakePass reports pw as fake, the stored password is left as it is;
			// otherwise pw is encrypted before it is stored.
			if (!Constants.IsFakePass(pw))
			{
				ChimeSettings.Smtp.SmtpPassword = new SimplerAES().Encrypt(pw);
			}

			ChimeSettings.Smtp.SmtpUseSSL = useSSL;

			UpdateRecipientSettings();
		}

		public void UpdateRecipientSettings()
        {
			ChimeSettings.Smtp.SmtpAdditionalRecipients = this.AdditionalRecipients;
			ChimeSettings.Smtp.SmtpSendErrorsToAdmins = this.sendToAdmins;
			// sendToInstant is stored in the support flag.
			ChimeSettings.Smtp.SmtpSendErrorsToSupport = this.sendToInstant;
		}
	}
}
