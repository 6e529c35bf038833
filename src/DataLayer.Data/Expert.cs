/*
 * Maps a dbo.Experts row, with an optional Organization and three child collections. The
 * constructor wires each collection so that adding a QueueExpert, BestMatchJoin or Suggestion sets
 * that child's Expert to this instance, and removing one sets it to null. The Organization setter
 * keeps OrganizationID in step with the assigned object.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.Experts")]
    public partial class Expert
    {
        private EntityRef<Organization> _Organization;
        private EntitySet<QueueExpert> _QueueExperts;
        private EntitySet<BestMatchJoin> _BestMatchJoins;
        private EntitySet<Suggestion> _Suggestions;

        public Expert()
        {
            // The sets are created here, before any property is used, because the collection
            // setters call Assign on these same instances.
            _QueueExperts = new EntitySet<QueueExpert>(e => e.Expert = this, e => e.Expert = null);
            _BestMatchJoins = new EntitySet<BestMatchJoin>(e => e.Expert = this, e => e.Expert = null);
            _Suggestions = new EntitySet<Suggestion>(e => e.Expert = this, e => e.Expert = null);
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ExpertID { get; set; }

        [Column(DbType = "NVarChar(250) NOT NULL", CanBeNull = false)]
        public string URI { get; set; }

        [Column(DbType = "UniqueIdentifier NOT NULL")]
        public Guid GUID { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string LoginName { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string FirstName { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string LastName { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string Email { get; set; }

        /// <summary>
        /// Nullable: an expert need not belong to an organization, and clearing Organization stores
        /// null here.
        /// </summary>
        [Column(DbType = "Int")]
        public int? OrganizationID { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsAdmin { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsArchived { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int MaxConcurrent { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int MaxConversationsDay { get; set; }

        /// <summary>
        /// ApiKey and ApiKeyCreated are both nullable and are set independently; nothing in this
        /// class ties one to the other.
        /// </summary>
        [Column(DbType = "UniqueIdentifier")]
        public Guid? ApiKey { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? ApiKeyCreated { get; set; }

        [Association(Name = "Organization_Expert", Storage = "_Organization", ThisKey = "OrganizationID", OtherKey = "OrganizationID", IsForeignKey = true)]
        public Organization Organization
        {
            get { return _Organization.Entity; }
            // One-sided: no collection on Organization is updated here. Assigning null stores
            // null, because the setter uses default(int?).
            set
            {
                if (_Organization.Entity == value && _Organization.HasLoadedOrAssignedValue)
                    return;
                _Organization.Entity = value;
                OrganizationID = value != null ? value.OrganizationID : default(int?);
            }
        }

        [Association(Name = "Expert_QueueExpert", Storage = "_QueueExperts", ThisKey = "ExpertID", OtherKey = "ExpertID")]
        public EntitySet<QueueExpert> QueueExperts
        {
            get { return _QueueExperts; }
            set { _QueueExperts.Assign(value); }
        }

        [Association(Name = "Expert_BestMatchJoin", Storage = "_BestMatchJoins", ThisKey = "ExpertID", OtherKey = "ExpertID")]
        public EntitySet<BestMatchJoin> BestMatchJoins
        {
            get { return _BestMatchJoins; }
            set { _BestMatchJoins.Assign(value); }
        }

        /// <summary>
        /// Suggestions are matched on Suggestion.CreatedByUserID, not on a member named ExpertID.
        /// </summary>
        [Association(Name = "Expert_Suggestion", Storage = "_Suggestions", ThisKey = "ExpertID", OtherKey = "CreatedByUserID")]
        public EntitySet<Suggestion> Suggestions
        {
            get { return _Suggestions; }
            set { _Suggestions.Assign(value); }
        }
    }
}
