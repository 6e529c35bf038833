/*
 * Summarises one alert and all its deliveries for a list of sent alerts. The constructor reads the
 * alert entity, its contents, creator and delivery rows, and works out the expired, completed,
 * active and scheduled flags once against DateTime.UtcNow, so they are a snapshot taken at build
 * time. Status reduces those flags to a single label. GetTimeToDelivers relies on ScheduledFor and
 * AllDeliveryRecords already being set, and writes into the delivery records it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Alert
{
    /// <summary>
    /// Represents a single alert send record
    /// </summary>
    public class AlertListRecord
    {
        public int AlertID { get; set; }

        /// <summary>
        /// Title and Body read the first content entry and throw InvalidOperationException when
        /// Contents is empty.
        /// </summary>
        public string Title { get { return Contents.First().Title; } }

        public string Body { get { return Contents.First().Body; } }

        public List<AlertContentModel> Contents { get; set; }

        public DateTime CreatedAt { get; set; }

        public DateTime? ExpiresAt { get; set; }

        public bool IsHighPriority { get; set; }

        public int ExpertId { get; set; }

        public string ExpertName { get; set; }
        
        public bool IsExpired { get; set; }
        
        public bool IsCompleted { get; set; }

        public bool IsScheduled { get; set; }
        
        public DateTime ScheduledFor { get; set; }

        public List<AlertDeliveryRecord> AllDeliveryRecords { get; set; }

        /// <summary>
        /// Total number of recipients
        /// </summary>
        public int TotalCount { get; set; }

        public EnhancedAlertSettings EnhancedSettings { get; set; }

        /// <summary>
        /// Precedence is Active, Completed, Expired, Scheduled, then None. For example, an alert
        /// that is both completed and expired shows Completed. The AlertStatusString value turns
        /// into a string through its implicit conversion.
        /// </summary>
        public string Status
        {
            get
            {
                if (IsActive) return AlertStatusString.Active;
                if (IsCompleted) return AlertStatusString.Completed;
                if (IsExpired) return AlertStatusString.Expired;
                if (IsScheduled) return AlertStatusString.Scheduled;
                return AlertStatusString.None;
            }
        }

        public bool IsActive { get; set; }

        public AlertListRecord()
        {
            Contents = new List<AlertContentModel>();
            AllDeliveryRecords = new List<AlertDeliveryRecord>();
        }

        /// <summary>
        /// Every delivery's RecipientID must be a key in recipients (see AlertDeliveryRecord), and
        /// Creator must be loaded.
        /// </summary>
        public AlertListRecord(Data.Alert a, Dictionary<int, AlertRecipient> recipients)
        {
            AlertID = a.AlertID;
            Contents = a.AlertContents.Select(ac => new AlertContentModel(ac)).ToList();
            CreatedAt = a.CreationDate;
            ExpertId = a.CreatorID;
            ExpertName = a.Creator.FirstName + " " + a.Creator.LastName;
            ExpiresAt = a.ExpirationDate;
            IsHighPriority = a.Priority;

            IsExpired = a.ExpirationDate != null && DateTime.UtcNow > a.ExpirationDate.Value;
            // All returns true for an alert with no deliveries, so such an alert counts as
            // completed. Any email delivery keeps this false.
            IsCompleted = a.AlertDeliveries.All(ad => ad.DeliveryTime != null && !ad.SentByEmail);//record is only finalized when all notifications are sent
            // When StartDate is null the lifted comparison is false, so an alert without a start
            // date is never active.
            IsActive = a.AlertDeliveries.Any(ad => ad.IsUnsent()) && a.StartDate <= DateTime.UtcNow && !IsExpired;
            AllDeliveryRecords = a.AlertDeliveries.Select(ad => new AlertDeliveryRecord(ad, recipients)).ToList();
            TotalCount = a.AlertDeliveries.Count;
            // Only when StartDate is null does this take the earliest DeliverAfter, and Min then
            // throws if there are no deliveries.
            ScheduledFor = a.StartDate ?? a.AlertDeliveries.Min(ad => ad.DeliverAfter);
            // Needs exact equality to count as unscheduled, so a null StartDate, or one differing
            // from CreationDate by any amount, marks the alert as scheduled.
            IsScheduled = a.StartDate != a.CreationDate;

            // Enhanced settings exist only when both window size and window position are stored.
            if (a.WindowSize != null && a.WindowPosition != null)
            {
                EnhancedSettings = new EnhancedAlertSettings(a);
            }
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>
        /// Each delivered record gets DeliveryTime minus ScheduledFor. For example, a start at
        /// 10:00 and a delivery at 10:02:30 gives 00:02:30, while a delivery before the start gives
        /// a negative span. Records without a DeliveryTime keep their current value.
        /// </summary>
        public void GetTimeToDelivers()
        {
            var start = ScheduledFor;
            foreach (var rec in AllDeliveryRecords.Where(r => r.DeliveryTime.HasValue))
            {
                rec.TimeToDelivery = rec.DeliveryTime.Value - start;
            }
        }
    }
}
