/*
 * Carries a queue's alert settings: whitelist flag, whitelisted directory groups, expiry-email
 * flag, retry and expiry limits, and an alert-engine health status that the constructor leaves
 * unset. The loading constructor reads both the queue row and its whitelist rows from the given
 * data context.
 */
using System.Collections.Generic;
using System.Linq;
using Chime.DirectoryServices;
using DataLayer.Data;
using DataLayer.DTOs.Health;

namespace DataLayer.DTOs.Queue
{
    /// <summary>
    /// Holds only the recipients string for timed-out emails.
    /// </summary>
    public class TimedOutEmailRecipients
    {
        public string recipients { get; set; }
    }
    public class QueueAlertSettings
    {
        public int QueueId { get; set; }
        public bool WhitelistEnabled { get; set; }
        public List<DirectorySearchResult> WhitelistedGroups { get; set; }
        public bool SendEmailsOnExpirations { get; set; }
        public int AlertFailureRetrySeconds { get; set; }
        public int MaxExpiredAlertMinutes { get; set; }
        public HealthStatus AlertEngineStatus { get; set; }

        public QueueAlertSettings(int queueId, IDataContext db)
        {
            Data.Queue queue = db.Repository<Data.Queue>().FirstOrDefault(q => q.QueueID == queueId);
            // An unknown queue ID fails fast with ArgumentException instead of returning empty
            // settings.
            if (queue == null)
                throw new System.ArgumentException("No queue with QueueID " + queueId, nameof(queueId));

            QueueId = queueId;
            WhitelistEnabled = queue.WhiteListEnabled;
            SendEmailsOnExpirations = queue.SendEmailOnExpiration;
            AlertFailureRetrySeconds = queue.FailedAlertRetrySeconds;
            MaxExpiredAlertMinutes = queue.MaxExpiredAlertMinutes;
            // Each whitelist row becomes a search result with the account name as label and the CN
            // as value; the tooltip falls back to the CN when there is no description.
            WhitelistedGroups = db.Repository<QueueWhitelistAlertGroup>().Where(g => g.QueueID == queueId).Select(g => new DirectorySearchResult
            {
                Label = g.SAMAccountName,
                Value = g.CN,
                Tooltip = g.Description ?? g.CN
            }).ToList();
        }

        public QueueAlertSettings()
        {
            // Starts with an empty list so a new or deserialized instance never serializes a null
            // group list.
            WhitelistedGroups = new List<DirectorySearchResult>();
        }
    }
}
