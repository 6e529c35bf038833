/*
 * Maps a row of dbo.SessionExperts linking one expert to one session, with a Participated bit, an
 * optional DeclineReason number and an optional timestamp. The Session setter keeps the reference,
 * the session's SessionExperts collection and SessionID consistent. The Expert setter only sets
 * its reference and ExpertID.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.SessionExperts")]
    public partial class SessionExpert
    {
        private EntityRef<Session> _Session;
        private EntityRef<Expert> _Expert;

        /// <summary>
        /// A generated identity key, so one expert can appear in several rows for the same session.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int SessionExpertID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int SessionID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int ExpertID { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool Participated { get; set; }

        [Column(DbType = "Int")]
        public int? DeclineReason { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? Timestamp { get; set; }

        [Association(Name = "Session_SessionExpert", Storage = "_Session", ThisKey = "SessionID", OtherKey = "SessionID", IsForeignKey = true)]
        public Session Session
        {
            get { return _Session.Entity; }
            set
            {
                // Reading Entity here can load the current session, so the comparison and removal
                // work on the real previous value.
                var previous = _Session.Entity;
                // Returns on the same, already loaded or assigned session. This ends the recursion
                // when SessionExperts.Add sets this property back to the same session.
                if (previous == value && _Session.HasLoadedOrAssignedValue)
                    return;
                // Clearing before Remove lets any null assignment that Remove triggers return at
                // the guard.
                _Session.Entity = null;
                if (previous != null)
                    previous.SessionExperts.Remove(this);
                _Session.Entity = value;
                if (value != null)
                    value.SessionExperts.Add(this);
                // SessionID mirrors the reference. A session with SessionID 40 gives 40, and null
                // gives 0.
                SessionID = value != null ? value.SessionID : default(int);
            }
        }

        [Association(Name = "Expert_SessionExpert", Storage = "_Expert", ThisKey = "ExpertID", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert Expert
        {
            get { return _Expert.Entity; }
            set
            {
                // No collection on Expert is updated, so the expert's side does not learn of this
                // row from this setter.
                if (_Expert.Entity == value && _Expert.HasLoadedOrAssignedValue)
                    return;
                _Expert.Entity = value;
                // Null sets ExpertID to 0.
                ExpertID = value != null ? value.ExpertID : default(int);
            }
        }
    }
}
