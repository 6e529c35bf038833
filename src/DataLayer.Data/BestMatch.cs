/*
 * Maps a row of dbo.BestMatches: a required text and an optional icon, linked out through
 * BestMatchJoins and QueueBestMatchJoins. Each set's callbacks set or clear the BestMatch
 * reference on the join row. For BestMatchJoin, that setter also copies BestMatchID.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.BestMatches")]
    public partial class BestMatch
    {
        private EntitySet<BestMatchJoin> _BestMatchJoins;
        private EntitySet<QueueBestMatchJoin> _QueueBestMatchJoins;

        public BestMatch()
        {
            // Adding a join row here assigns its BestMatch, and removing one clears it.
            _BestMatchJoins = new EntitySet<BestMatchJoin>(e => e.BestMatch = this, e => e.BestMatch = null);
            _QueueBestMatchJoins = new EntitySet<QueueBestMatchJoin>(e => e.BestMatch = this, e => e.BestMatch = null);
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int BestMatchID { get; set; }

        [Column(DbType = "NVarChar(250) NOT NULL", CanBeNull = false)]
        public string Text { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string Icon { get; set; }

        [Association(Name = "BestMatch_BestMatchJoin", Storage = "_BestMatchJoins", ThisKey = "BestMatchID", OtherKey = "BestMatchID")]
        public EntitySet<BestMatchJoin> BestMatchJoins
        {
            get { return _BestMatchJoins; }
            set { _BestMatchJoins.Assign(value); }
        }

        [Association(Name = "BestMatch_QueueBestMatchJoin", Storage = "_QueueBestMatchJoins", ThisKey = "BestMatchID", OtherKey = "BestMatchID")]
        public EntitySet<QueueBestMatchJoin> QueueBestMatchJoins
        {
            get { return _QueueBestMatchJoins; }
            set { _QueueBestMatchJoins.Assign(value); }
        }
    }
}
