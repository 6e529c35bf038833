/*
 * Logs each report at once and, when an SMTP server is configured, mails it on a thread-pool task
 * kept in a shared list. Each send reads the settings anew, then gathers and validates recipients.
 * It reports its own failures only to the log, so a caller never sees a mailing error.
 * WaitForCompletion waits up to 30 seconds for the tasks in that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Chime.Settings;
using Chime.Utils;
using DataLayer;
using log4net;

namespace QueueBot.Base
{
    /// <summary>
    /// Mails error reports to the SMTP settings' additional recipients and, when SmtpSendErrorsToAdmins is set,
    /// to the active administrators. Mails are sent in the background; WaitForCompletion waits for them.
    /// </summary>
    public static class SmtpErrorNotifier
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Limits WaitForCompletion; mails still unfinished then keep running, and only a warning
        /// is logged.
        /// </summary>
        private static readonly TimeSpan CompletionTimeout = TimeSpan.FromSeconds(30);
        private static readonly List<Task> Pending = new List<Task>();

        public static void SendErrorMessage(string subject, string body)
        {
            Log.Error($"{subject}\r\n{body}");
            if (string.IsNullOrEmpty(ChimeSettings.Smtp.SmtpServer))
            {
                Log.Warn("No SMTP server configured, the error report is not mailed");
                return;
            }

            var task = Task.Run(() => Send(subject, body));
            lock (Pending)
            {
                // Finished tasks are pruned on each add, so the list holds only sends that may
                // still be running.
                Pending.RemoveAll(t => t.IsCompleted);
                Pending.Add(task);
            }
        }

        public static void WaitForCompletion()
        {
            Task[] pending;
            lock (Pending)
            {
                // Waiting on a copy outside the lock lets new reports be queued meanwhile; those
                // later reports are not waited for.
                pending = Pending.ToArray();
            }

            if (!Task.WaitAll(pending, CompletionTimeout))
            {
                Log.Warn("Timed out waiting for error reports to be mailed");
            }
        }

        private static void Send(string subject, string body)
        {
            try
            {
                var smtp = ChimeSettings.Smtp;
                var recipients = new List<string>(smtp.SmtpAdditionalRecipients ?? new List<string>());
                if (smtp.SmtpSendErrorsToAdmins)
                {
                    try
                    {
                        // A failure reading the administrators only drops them; the additional
                        // recipients still get the mail.
                        recipients.AddRange(EngineData.Instance.GetActiveAdministratorEmailAddresses());
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Unable to read the administrators' addresses, the error report \"{subject}\" goes to the other recipients", ex);
                    }
                }

                // Invalid addresses are dropped, and two spellings of one address that differ only
                // in case count once, keeping the first.
                recipients = recipients.Where(SmtpHelper.IsValidEmail).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (recipients.Count == 0)
                {
                    Log.Warn($"No recipients for the error report \"{subject}\"");
                    return;
                }

                using (var helper = new SmtpHelper(smtp.SmtpServer, smtp.SmtpPort, smtp.SmtpUsername, smtp.SmtpSenderAddress, smtp.SmtpPasswordClear, smtp.SmtpUseSSL))
                {
                    // All recipients go into one mail as a comma-separated list.
                    helper.SendEmailAndThrowErrors(string.Join(",", recipients), subject, body);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to mail the error report \"{subject}\"", ex);
            }
        }
    }
}
