/*
 * Maps a row of dbo.AlertContents: a title and body in one language, tied to an alert, an alert
 * template, or either. Both parents are nullable foreign keys. Each reference setter detaches the
 * row from the old parent's AlertContents set, attaches it to the new one, then copies the key.
 * This keeps the parent's set and this row in agreement.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.AlertContents")]
    public partial class AlertContent
    {
        private EntityRef<Alert> _Alert;
        private EntityRef<AlertTemplate> _AlertTemplate;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int AlertContentID { get; set; }

        [Column(DbType = "Int")]
        public int? AlertID { get; set; }

        [Column(DbType = "Int")]
        public int? AlertTemplateID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int LanguagesID { get; set; }

        [Column(DbType = "NVarChar(500)")]
        public string Title { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Body { get; set; }

        [Association(Name = "Alert_AlertContent", Storage = "_Alert", ThisKey = "AlertID", OtherKey = "AlertID", IsForeignKey = true)]
        public Alert Alert
        {
            get { return _Alert.Entity; }
            set
            {
                var previous = _Alert.Entity;
                if (previous == value && _Alert.HasLoadedOrAssignedValue)
                    return;
                // The reference is cleared before Remove because Remove calls back into this
                // setter with null, which then finds nothing to change and returns at once.
                _Alert.Entity = null;
                if (previous != null)
                    previous.AlertContents.Remove(this);
                // Setting the new parent before Add means Add's callback, which assigns this same
                // parent, returns early instead of recursing.
                _Alert.Entity = value;
                if (value != null)
                    value.AlertContents.Add(this);
                // Detaching leaves AlertID null.
                AlertID = value != null ? value.AlertID : default(int?);
            }
        }

        [Association(Name = "AlertTemplate_AlertContent", Storage = "_AlertTemplate", ThisKey = "AlertTemplateID", OtherKey = "AlertTemplateID", IsForeignKey = true)]
        public AlertTemplate AlertTemplate
        {
            get { return _AlertTemplate.Entity; }
            set
            {
                // Same detach-then-attach steps as Alert, applied to the template's AlertContents
                // set.
                var previous = _AlertTemplate.Entity;
                if (previous == value && _AlertTemplate.HasLoadedOrAssignedValue)
                    return;
                _AlertTemplate.Entity = null;
                if (previous != null)
                    previous.AlertContents.Remove(this);
                _AlertTemplate.Entity = value;
                if (value != null)
                    value.AlertContents.Add(this);
                AlertTemplateID = value != null ? value.AlertTemplateID : default(int?);
            }
        }
    }
}
