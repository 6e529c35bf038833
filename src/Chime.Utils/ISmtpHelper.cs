using System;
using System.Net.Mail;

namespace Chime.Utils
{
    /// <summary>
    /// Sends mail through an SMTP server in the background.
    /// </summary>
    public interface ISmtpHelper : IDisposable
    {
        /// <summary>Whether new mail is accepted; set to false before shutting down.</summary>
        bool Running { get; set; }

        /// <summary>Queues a message for sending; false when it was not accepted.</summary>
        bool SendEmailAsync(MailMessage message);

        /// <summary>Waits until the queued messages have been sent (or have failed).</summary>
        void WaitForAllPendingEmails();
    }
}
