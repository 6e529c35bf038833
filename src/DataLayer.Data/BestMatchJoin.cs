/*
 * Maps a row of dbo.BestMatchJoins, linking one best match to one agent, with both ids as the
 * composite key. Each reference setter moves the row out of the old parent's BestMatchJoins set
 * and into the new one's, then copies the key.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.BestMatchJoins")]
    public partial class BestMatchJoin
    {
        private EntityRef<BestMatch> _BestMatch;
        private EntityRef<Expert> _Expert;

        [Column(IsPrimaryKey = true, DbType = "Int NOT NULL")]
        public int BestMatchID { get; set; }

        [Column(IsPrimaryKey = true, DbType = "Int NOT NULL")]
        public int ExpertID { get; set; }

        [Association(Name = "BestMatch_BestMatchJoin", Storage = "_BestMatch", ThisKey = "BestMatchID", OtherKey = "BestMatchID", IsForeignKey = true)]
        public BestMatch BestMatch
        {
            get { return _BestMatch.Entity; }
            set
            {
                var previous = _BestMatch.Entity;
                if (previous == value && _BestMatch.HasLoadedOrAssignedValue)
                    return;
                // Cleared before Remove so the callback's null assignment finds nothing to change
                // and returns.
                _BestMatch.Entity = null;
                if (previous != null)
                    previous.BestMatchJoins.Remove(this);
                // Set before Add so Add's callback, assigning this same parent, returns early.
                _BestMatch.Entity = value;
                if (value != null)
                    value.BestMatchJoins.Add(this);
                // Detaching writes 0 into part of the primary key.
                BestMatchID = value != null ? value.BestMatchID : default(int);
            }
        }

        [Association(Name = "Expert_BestMatchJoin", Storage = "_Expert", ThisKey = "ExpertID", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert Expert
        {
            get { return _Expert.Entity; }
            set
            {
                var previous = _Expert.Entity;
                if (previous == value && _Expert.HasLoadedOrAssignedValue)
                    return;
                // Same steps against the agent's BestMatchJoins set.
                _Expert.Entity = null;
                if (previous != null)
                    previous.BestMatchJoins.Remove(this);
                _Expert.Entity = value;
                if (value != null)
                    value.BestMatchJoins.Add(this);
                ExpertID = value != null ? value.ExpertID : default(int);
            }
        }
    }
}
