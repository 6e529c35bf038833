/*
 * Maps a row of dbo.AlertDeliveries: one alert due to one recipient. The row records the earliest
 * delivery time, when the alert was delivered and viewed, and the last presence seen. It also
 * holds a lock flag, the option chosen and whether it went by e-mail. The Alert reference keeps
 * the alert's AlertDeliveries set in step; the AlertRecipient reference sets only this side and
 * RecipientID.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.AlertDeliveries")]
    public partial class AlertDelivery
    {
        private EntityRef<Alert> _Alert;
        private EntityRef<AlertRecipient> _AlertRecipient;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int AlertDeliveryID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int AlertID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int RecipientID { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime DeliverAfter { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? DeliveryTime { get; set; }

        [Column(DbType = "Int")]
        public int? LastIMPresence { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? PresenceTimestamp { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool Locked { get; set; }

        [Column(DbType = "Int")]
        public int? OptionSelected { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool SentByEmail { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? ViewedAt { get; set; }

        [Association(Name = "Alert_AlertDelivery", Storage = "_Alert", ThisKey = "AlertID", OtherKey = "AlertID", IsForeignKey = true)]
        public Alert Alert
        {
            get { return _Alert.Entity; }
            set
            {
                var previous = _Alert.Entity;
                if (previous == value && _Alert.HasLoadedOrAssignedValue)
                    return;
                // Cleared first so that the re-entrant call from Remove, which passes null,
                // returns without recursing.
                _Alert.Entity = null;
                if (previous != null)
                    previous.AlertDeliveries.Remove(this);
                // Assigned before Add so that Add's callback finds the same alert already set and
                // stops.
                _Alert.Entity = value;
                if (value != null)
                    value.AlertDeliveries.Add(this);
                // Detaching writes 0, since AlertID is not nullable.
                AlertID = value != null ? value.AlertID : default(int);
            }
        }

        /// <summary>
        /// The key names differ: RecipientID here joins AlertRecipientID on the recipient row.
        /// </summary>
        [Association(Name = "AlertRecipient_AlertDelivery", Storage = "_AlertRecipient", ThisKey = "RecipientID", OtherKey = "AlertRecipientID", IsForeignKey = true)]
        public AlertRecipient AlertRecipient
        {
            get { return _AlertRecipient.Entity; }
            set
            {
                if (_AlertRecipient.Entity == value && _AlertRecipient.HasLoadedOrAssignedValue)
                    return;
                // No collection on the recipient is updated; only this reference and RecipientID
                // change.
                _AlertRecipient.Entity = value;
                RecipientID = value != null ? value.AlertRecipientID : default(int);
            }
        }
    }
}
