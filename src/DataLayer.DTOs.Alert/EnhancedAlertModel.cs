using System;
using System.Collections.Generic;
using System.Linq;
using Chime.DirectoryServices;
using Chime.Enums;
using Chime.Utils;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Alert
{
    /// <summary>
    /// An alert to send to recipients of a queue (or to save as a template), as posted by the alert editor.
    /// </summary>
    public class EnhancedAlertModel
    {
        public EnhancedAlertModel()
        {
            Contents = new List<AlertContentModel>();
            Recipients = new List<AlertRecips>();
        }

        /// <summary>
        /// Contents and Settings are shared with the template, not copied. Each stored recipient
        /// string fills Label, Value and ToolTip alike.
        /// </summary>
        public EnhancedAlertModel(int queueId, AlertTemplateData template) : this()
        {
            QueueId = queueId;
            Contents = template.Contents;
            IsHighPriority = template.IsHighPriority;
            Recipients = template.Recipients.Select(r => new AlertRecips { Label = r, Value = r, ToolTip = r }).ToList();
            Settings = template.Settings;
        }

        public int QueueId { get; set; }
        public List<AlertContentModel> Contents { get; set; }
        public List<AlertRecips> Recipients { get; set; }
        public bool IsHighPriority { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public bool SendEmailOnExpiration { get; set; }
        public EnhancedAlertSettings Settings { get; set; }

        /// <summary>
        /// Dates to UTC; recipients trimmed, without empty and duplicate entries.
        /// </summary>
        public void FixUp()
        {
            // Unspecified kinds are treated as local time. Run this before ValidateExpiration so
            // that both dates and UtcNow are compared in UTC.
            DeliveryDate = DeliveryDate?.ToUniversalTime();
            ExpirationDate = ExpirationDate?.ToUniversalTime();
            Contents = Contents ?? new List<AlertContentModel>();
            // The recipient objects are trimmed in place. Distinct compares Value only and is
            // case-sensitive, keeping the first entry: [" sip:a ", "sip:a", ""] gives ["sip:a"].
            Recipients = (Recipients ?? new List<AlertRecips>()).Where(r => !string.IsNullOrWhiteSpace(r?.Value))
                .Select(r => { r.Value = r.Value.Trim(); return r; }).Distinct().ToList();
        }

        /// <summary>
        /// An expiration date, when given, must lie after the delivery date (or now).
        /// </summary>
        public void ValidateExpiration()
        {
            // When there is no delivery date, the expiry is compared with now. An expiry equal to
            // delivery is rejected too.
            if (ExpirationDate.HasValue && ExpirationDate.Value <= (DeliveryDate ?? DateTime.UtcNow))
            {
                throw new ArgumentException("The alert expires before it is delivered");
            }
        }

        /// <summary>
        /// The alert needs a title and a body in at least one language.
        /// </summary>
        public void ValidateContent()
        {
            // One complete language is enough; other entries may be blank.
            if (Contents == null || !Contents.Any(c => !string.IsNullOrWhiteSpace(c?.Title) && !string.IsNullOrWhiteSpace(c.Body)))
            {
                throw new ArgumentException("The alert needs a title and a body");
            }
        }

        /// <summary>
        /// The queue's own address sends the alert, so it cannot receive it.
        /// </summary>
        public void ValidateDispatcherIsntRecipient()
        {
            // Recipients must be non-null here, for example after FixUp.
            var queueUri = QueueData.Instance.GetQueueUri(QueueId);
            // Matching ignores case and a leading "sip:", so "SIP:Q@x" matches "q@x".
            if (Recipients.Any(r => SameAddress(r.Value, queueUri)))
            {
                throw new ArgumentException($"The queue's address {queueUri} cannot receive its own alert");
            }
        }

        /// <summary>
        /// Replaces recipients that are groups whitelisted for the queue by the groups' members.
        /// </summary>
        public void ExtractGroupRecipients()
        {
            var groups = QueueData.Instance.GetWhitelistedGroupsForQueue(QueueId);
            var result = new List<AlertRecips>();
            foreach (var recipient in Recipients)
            {
                // Matches on group value or label, case-insensitively; the first match wins.
                var group = groups.FirstOrDefault(g => string.Equals(g.Value, recipient.Value, StringComparison.OrdinalIgnoreCase)
                                                       || string.Equals(g.Label, recipient.Value, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                {
                    result.Add(recipient);
                    continue;
                }
                // Blocks until the directory lookup ends. A null result adds no members, so that
                // group drops out of the list.
                var members = ADHelper.Get().GetGroupUserMembers(group.Value, NameProperty.CN, NameProperty.SipUri).Result ?? new List<string>();
                // Blank members are skipped. Others get a "sip:" prefix if it is missing, and the
                // group label goes in the tooltip.
                result.AddRange(members.Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim())
                    .Select(m => m.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ? m : "sip:" + m)
                    .Select(m => new AlertRecips { Label = m, Value = m, ToolTip = group.Label }));
            }
            // Removes members also named directly or present in two groups, but only on an exact
            // Value match.
            Recipients = result.Distinct().ToList();
        }

        /// <summary>
        /// The queue's licence must allow alerting and at least this many recipients.
        /// </summary>
        public void ValidateRecipientCount()
        {
            // The count is taken as it stands now, so after group expansion each member counts
            // individually.
            if (Recipients.Count == 0)
            {
                throw new ArgumentException("The alert has no recipients");
            }
            var key = LicenseKey.Parse(QueueData.Instance.LicenceKey(QueueId));
            // A key that fails to parse is treated as not allowing alerts.
            if (key == null || !key.AlertingEnabled)
            {
                throw new InvalidOperationException("The queue's licence does not allow alerts");
            }
            // A count equal to the licence maximum is allowed.
            if (Recipients.Count > key.MaxAlertRecipients)
            {
                throw new InvalidOperationException($"The alert has {Recipients.Count} recipients; the queue's licence allows {key.MaxAlertRecipients}");
            }
        }

        private static bool SameAddress(string a, string b)
        {
            return string.Equals(StripSip(a), StripSip(b), StringComparison.OrdinalIgnoreCase);
        }

        private static string StripSip(string address)
        {
            // Null becomes empty. Only one leading "sip:" is removed after trimming.
            address = address?.Trim() ?? string.Empty;
            return address.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ? address.Substring(4) : address;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
