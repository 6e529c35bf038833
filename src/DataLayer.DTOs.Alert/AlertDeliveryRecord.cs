/*
 * Flattens one alert delivery and its recipient into a row for a delivery list, then works out
 * from that row how the alert reached the recipient. The constructor looks up the recipient by the
 * delivery's RecipientID and copies the delivery's timestamps, email flag, chosen option and last
 * presence. TimeToDelivery stays unset here and is filled in later by the owning list record.
 */
using System;
using DataLayer.Data;
using Newtonsoft.Json;
using System.Collections.Generic;
using Chime.Enums;

namespace DataLayer.DTOs.Alert
{
    /// <summary>
    /// Model for the Alert Delivery list shown in Expert Portal.
    /// </summary>
    public class AlertDeliveryRecord
    {
        public AlertDeliveryRecord() { }

        /// <summary>
        /// The recipients dictionary must hold ad.RecipientID, or the indexer throws
        /// KeyNotFoundException before any property is set.
        /// </summary>
        public AlertDeliveryRecord(Data.AlertDelivery ad, Dictionary<int, Data.AlertRecipient> recipients)
        {
            RecipientURI = recipients[ad.RecipientID].URI;
            // A recipient with no display name is shown by its URI instead.
            RecipientDisplay = recipients[ad.RecipientID].DisplayName ?? RecipientURI;
            DeliveryTime = ad.DeliveryTime;
            SentByEmail = ad.SentByEmail;
            ViewedAt = ad.ViewedAt;
            OptionSelected = ad.OptionSelected;
            LastPresence = ad.LastIMPresence;

            PresenceTimestamp = ad.PresenceTimestamp;
        }

        public DateTime? PresenceTimestamp { get; set; }

        public int? LastPresence { get; set; }

        /// <summary>
        /// Casts the stored number to PresenceAvailability and prints its name; a number with no
        /// matching member prints as digits, and no presence gives an empty string.
        /// </summary>
        public string LastPresenceStr => LastPresence.HasValue ? ((PresenceAvailability) LastPresence.Value).ToString() : string.Empty;
        
        public bool SentByEmail { get; set; }

        public string RecipientURI { get; set; }

        public string RecipientDisplay { get; set; }

        public DateTime? DeliveryTime { get; set; }

        public DateTime? ViewedAt { get; set; }

        /// <summary>
        /// Stays null until AlertListRecord.GetTimeToDelivers sets it from the alert's scheduled
        /// time.
        /// </summary>
        public TimeSpan? TimeToDelivery { get; set; }

        public DeliveryType DeliveryType
        {
            get
            {
                // Checks run in order: no DeliveryTime means Unsent, then email wins; for a SIP
                // recipient (URI contains "sip:") ViewedAt decides between IM (null) and Enhanced
                // (set), and any other delivered recipient falls through to Unsent.
                if (DeliveryTime == null) return DeliveryType.Unsent;
                if (SentByEmail) return DeliveryType.Email;
                if (RecipientURI.Contains("sip:") && !SentByEmail && ViewedAt == null) return DeliveryType.IM;
                if (RecipientURI.Contains("sip:") && !SentByEmail && ViewedAt != null) return DeliveryType.Enhanced;
                //we can't show admins because they aren't updated to the voyager db
                return DeliveryType.Unsent;
            }
        }

        public int? OptionSelected { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
