/*
 * Maps a row of dbo.Alerts for LINQ to SQL. The row is an alert for a queue, with its creator, an
 * optional on-behalf-of agent, dates, display style and whether to e-mail on expiry. Two
 * references to Expert and two child sets, contents and deliveries, live in EntityRef and
 * EntitySet fields that LINQ to SQL fills. Setting a reference copies its key into the matching
 * column. Adding to or removing from a set sets or clears the child's Alert reference.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.Alerts")]
    public partial class Alert
    {
        /// <summary>
        /// These are the Storage fields named in the Association attributes; LINQ to SQL reads and
        /// writes them directly.
        /// </summary>
        private EntityRef<Expert> _Creator;
        private EntityRef<Expert> _OnBehalfOf;
        private EntitySet<AlertContent> _AlertContents;
        private EntitySet<AlertDelivery> _AlertDeliveries;

        public Alert()
        {
            // The callbacks run when a child is added or removed, setting or clearing the child's
            // Alert reference.
            _AlertContents = new EntitySet<AlertContent>(e => e.Alert = this, e => e.Alert = null);
            _AlertDeliveries = new EntitySet<AlertDelivery>(e => e.Alert = this, e => e.Alert = null);
        }

        /// <summary>
        /// The identity key is generated by the database and read back after insert.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int AlertID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int CreatorID { get; set; }

        [Column(DbType = "Int")]
        public int? OnBehalfOfID { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime CreationDate { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? StartDate { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? ExpirationDate { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool Priority { get; set; }

        [Column(DbType = "Int")]
        public int? AlertStyle { get; set; }

        [Column(DbType = "NVarChar(50)")]
        public string BackgroundColor { get; set; }

        [Column(DbType = "NVarChar(50)")]
        public string BodyColor { get; set; }

        [Column(DbType = "NVarChar(50)")]
        public string TitleColor { get; set; }

        [Column(DbType = "Int")]
        public int? WindowPosition { get; set; }

        [Column(DbType = "Int")]
        public int? WindowSize { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool SendEmailOnExpiration { get; set; }

        [Association(Name = "Expert_Alert", Storage = "_Creator", ThisKey = "CreatorID", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert Creator
        {
            get { return _Creator.Entity; }
            set
            {
                // Returns early only when the same entity is already loaded or assigned, so a
                // first assignment of null still takes effect.
                if (_Creator.Entity == value && _Creator.HasLoadedOrAssignedValue)
                    return;
                _Creator.Entity = value;
                // Only this side changes; no collection on the Expert is touched. Clearing writes
                // 0, because CreatorID is not nullable.
                CreatorID = value != null ? value.ExpertID : default(int);
            }
        }

        [Association(Name = "Expert_Alert1", Storage = "_OnBehalfOf", ThisKey = "OnBehalfOfID", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert OnBehalfOf
        {
            get { return _OnBehalfOf.Entity; }
            set
            {
                if (_OnBehalfOf.Entity == value && _OnBehalfOf.HasLoadedOrAssignedValue)
                    return;
                _OnBehalfOf.Entity = value;
                // Clearing this optional reference sets OnBehalfOfID back to null.
                OnBehalfOfID = value != null ? value.ExpertID : default(int?);
            }
        }

        [Association(Name = "Alert_AlertContent", Storage = "_AlertContents", ThisKey = "AlertID", OtherKey = "AlertID")]
        public EntitySet<AlertContent> AlertContents
        {
            get { return _AlertContents; }
            // Assign refills the existing set rather than replacing it, so the add and remove
            // callbacks stay attached.
            set { _AlertContents.Assign(value); }
        }

        [Association(Name = "Alert_AlertDelivery", Storage = "_AlertDeliveries", ThisKey = "AlertID", OtherKey = "AlertID")]
        public EntitySet<AlertDelivery> AlertDeliveries
        {
            get { return _AlertDeliveries; }
            set { _AlertDeliveries.Assign(value); }
        }
    }
}
