/*
 * Sends mail for virtual agents through the SMTP helper of the extension manager's queue, and only
 * while that helper reports Running. Failures are logged and reported as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using log4net;
using QueueBot.Interfaces;

namespace QueueBot.VirtualAgents
{
    /// <summary>
    /// Lets virtual agents send mail through their queue's SMTP settings.
    /// </summary>
    public class EmailServices : IEmailServices
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IExtensionManager _extensionManager;

        public EmailServices(IExtensionManager extensionManager)
        {
            _extensionManager = extensionManager;
        }

        /// <summary>
        /// False when there is no queue or no SMTP helper.
        /// </summary>
        public bool Enabled => _extensionManager.Queue?.SmtpHelper?.Running == true;

        public bool SendEmail(string subject, string body, IEnumerable<string> recipients)
        {
            if (!Enabled)
            {
                Log.Warn($"Virtual agent mail \"{subject}\" not sent: the queue has no SMTP settings");
                return false;
            }

            try
            {
                var message = new MailMessage { Subject = subject, Body = body };
                // Null recipients give a message with no To addresses. An address that MailMessage
                // cannot parse throws, and the catch below handles it.
                foreach (var recipient in recipients ?? Enumerable.Empty<string>())
                {
                    message.To.Add(recipient);
                }

                // The helper's result is returned as the outcome of the send.
                return _extensionManager.Queue.SmtpHelper.SendEmailAsync(message);
            }
            catch (Exception ex)
            {
                Log.Error($"Virtual agent mail \"{subject}\" not sent", ex);
                return false;
            }
        }
    }
}
