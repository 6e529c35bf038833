/*
 * Exposes a parsed license key for display: its ID, expert limit, alerting options, a formatted
 * expiry date, and expired and expiring-soon flags.
 */
using System;
using Chime.Utils;

namespace DataLayer.DTOs.Queue
{
    public class QueueLicense
    {
        public string key { get; set; }
        public int id { get; set; }
        public int maxLicensedUsers { get; set; }
        public string expiration { get; set; }
        public bool alertingEnabled { get; set; }
        public int alertRecipients { get; set; }
        public bool expired { get; set; }
        public bool expiringSoon { get; set; }

        public QueueLicense() { }

        public QueueLicense(string key, int id)
        {
            LicenseKey parsed = LicenseKey.Parse(key);

            this.key = key;
            this.id = id;
            // A key that cannot be parsed is reported as expired, with the limits at zero and the
            // expiration string null.
            if (parsed == null)
            {
                expired = true;
                return;
            }

            maxLicensedUsers = parsed.NumberExpertsProvisioned;
            alertingEnabled = parsed.AlertingEnabled;
            alertRecipients = parsed.MaxAlertRecipients;

            // The "d" format yields a short date in the current culture.
            expiration = parsed.ExpirationDate.ToString("d");
            expired = parsed.ExpirationDate < System.DateTime.UtcNow;
            // True when expiry falls within one month of today's local date, so an already expired
            // license is also marked as expiring soon.
            expiringSoon = DateTime.Now.Date.AddMonths(1) > parsed.ExpirationDate;
        }
    }

}
