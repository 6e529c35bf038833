/*
 * Maps the link rows of dbo.SessionTagJoins that attach tags to sessions. Its primary key is the
 * pair of SessionID and SessionTagID, so each tag links to a session at most once. Each navigation
 * setter keeps its reference, the matching SessionTagJoins collection on the session or tag, and
 * its key column in step.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.SessionTagJoins")]
    public partial class SessionTagJoin
    {
        private EntityRef<Session> _Session;
        private EntityRef<SessionTag> _SessionTag;

        /// <summary>
        /// Half of the composite key, with SessionTagID. Neither half is generated, so both come
        /// from the setters or direct assignment.
        /// </summary>
        [Column(IsPrimaryKey = true, DbType = "Int NOT NULL")]
        public int SessionID { get; set; }

        [Column(IsPrimaryKey = true, DbType = "Int NOT NULL")]
        public int SessionTagID { get; set; }

        [Association(Name = "Session_SessionTagJoin", Storage = "_Session", ThisKey = "SessionID", OtherKey = "SessionID", IsForeignKey = true)]
        public Session Session
        {
            get { return _Session.Entity; }
            set
            {
                var previous = _Session.Entity;
                // Same value already loaded or assigned: nothing changes. This ends the re-entry
                // from Session.SessionTagJoins.Add.
                if (previous == value && _Session.HasLoadedOrAssignedValue)
                    return;
                // Clearing first lets a re-entrant null assignment during Remove stop at the
                // guard.
                _Session.Entity = null;
                if (previous != null)
                    previous.SessionTagJoins.Remove(this);
                _Session.Entity = value;
                if (value != null)
                    value.SessionTagJoins.Add(this);
                // Session 9 gives SessionID 9, and null gives 0, which no generated key takes.
                SessionID = value != null ? value.SessionID : default(int);
            }
        }

        [Association(Name = "SessionTag_SessionTagJoin", Storage = "_SessionTag", ThisKey = "SessionTagID", OtherKey = "SessionTagID", IsForeignKey = true)]
        public SessionTag SessionTag
        {
            get { return _SessionTag.Entity; }
            set
            {
                var previous = _SessionTag.Entity;
                // Guard as above. SessionTag's add callback calls this setter with the same tag,
                // and the guard ends that call.
                if (previous == value && _SessionTag.HasLoadedOrAssignedValue)
                    return;
                // Cleared before the old tag's Remove, whose remove callback assigns null here and
                // returns at the guard.
                _SessionTag.Entity = null;
                if (previous != null)
                    previous.SessionTagJoins.Remove(this);
                _SessionTag.Entity = value;
                if (value != null)
                    value.SessionTagJoins.Add(this);
                // The key follows the tag: SessionTagID 5 gives 5, and null gives 0.
                SessionTagID = value != null ? value.SessionTagID : default(int);
            }
        }
    }
}
