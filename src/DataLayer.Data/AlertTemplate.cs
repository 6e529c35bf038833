/*
 * Maps a row of dbo.AlertTemplates: per-queue alert defaults plus a free-text Recipients column,
 * with the AlertContents written against the template. The defaults are priority, style, colours,
 * window position and size, and an optional on-behalf-of agent. The Queue setter keeps the queue's
 * AlertTemplates set in step using the same detach-then-attach steps as the other child rows.
 * OnBehalfOf sets only this side. The AlertContents callbacks set or clear each content's
 * AlertTemplate, which also updates its AlertTemplateID.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.AlertTemplates")]
    public partial class AlertTemplate
    {
        private EntityRef<Queue> _Queue;
        private EntityRef<Expert> _OnBehalfOf;
        private EntitySet<AlertContent> _AlertContents;

        public AlertTemplate()
        {
            _AlertContents = new EntitySet<AlertContent>(e => e.AlertTemplate = this, e => e.AlertTemplate = null);
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int AlertTemplateID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "Int")]
        public int? OnBehalfOfID { get; set; }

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

        /// <summary>
        /// Stored as one NVarChar(MAX) text; nothing here parses it.
        /// </summary>
        [Column(DbType = "NVarChar(MAX)")]
        public string Recipients { get; set; }

        [Association(Name = "Queue_AlertTemplate", Storage = "_Queue", ThisKey = "QueueID", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                var previous = _Queue.Entity;
                if (previous == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                // Cleared before Remove so the re-entrant null assignment from the queue's set
                // returns early.
                _Queue.Entity = null;
                if (previous != null)
                    previous.AlertTemplates.Remove(this);
                _Queue.Entity = value;
                if (value != null)
                    value.AlertTemplates.Add(this);
                // Detaching writes 0 into the non-nullable QueueID.
                QueueID = value != null ? value.QueueID : default(int);
            }
        }

        [Association(Name = "Expert_AlertTemplate", Storage = "_OnBehalfOf", ThisKey = "OnBehalfOfID", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert OnBehalfOf
        {
            get { return _OnBehalfOf.Entity; }
            set
            {
                if (_OnBehalfOf.Entity == value && _OnBehalfOf.HasLoadedOrAssignedValue)
                    return;
                _OnBehalfOf.Entity = value;
                // Clearing sets the nullable OnBehalfOfID back to null.
                OnBehalfOfID = value != null ? value.ExpertID : default(int?);
            }
        }

        [Association(Name = "AlertTemplate_AlertContent", Storage = "_AlertContents", ThisKey = "AlertTemplateID", OtherKey = "AlertTemplateID")]
        public EntitySet<AlertContent> AlertContents
        {
            get { return _AlertContents; }
            set { _AlertContents.Assign(value); }
        }
    }
}
