/*
 * Maps a dbo.Licenses row, with its required Key text and the queues that use it.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.Licenses")]
    public partial class License
    {
        private EntitySet<Queue> _Queues;

        public License()
        {
            // Adding a queue here assigns its License, and that setter also writes LicenseID.
            // Removing a queue assigns null, which stores null in LicenseID.
            _Queues = new EntitySet<Queue>(e => e.License = this, e => e.License = null);
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int LicenseID { get; set; }

        [Column(DbType = "NVarChar(MAX) NOT NULL", CanBeNull = false)]
        public string Key { get; set; }

        [Association(Name = "License_Queue", Storage = "_Queues", ThisKey = "LicenseID", OtherKey = "LicenseID")]
        public EntitySet<Queue> Queues
        {
            get { return _Queues; }
            set { _Queues.Assign(value); }
        }
    }
}
