/*
 * Maps an expert's comment on a session in dbo.SessionComments, with a required creation time and
 * an optional update time. The Session setter keeps the reference, the session's SessionComments
 * collection and the SessionID key in step. The Expert setter only sets its reference and ExpertID
 * and changes no collection on the expert.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.SessionComments")]
    public partial class SessionComment
    {
        /// <summary>
        /// Both references stay empty until they are loaded or assigned, which the setter guards
        /// check through HasLoadedOrAssignedValue.
        /// </summary>
        private EntityRef<Session> _Session;
        private EntityRef<Expert> _Expert;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int SessionCommentID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int SessionID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int ExpertID { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Comment { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime CreatedAt { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? UpdatedAt { get; set; }

        [Association(Name = "Session_SessionComment", Storage = "_Session", ThisKey = "SessionID", OtherKey = "SessionID", IsForeignKey = true)]
        public Session Session
        {
            get { return _Session.Entity; }
            set
            {
                var previous = _Session.Entity;
                // Returns when this session is already loaded or assigned; this also ends the
                // re-entry from the collection's add side.
                if (previous == value && _Session.HasLoadedOrAssignedValue)
                    return;
                // Cleared first, so that if Remove assigns null back, the re-entrant call returns
                // at the guard instead of removing again.
                _Session.Entity = null;
                if (previous != null)
                    previous.SessionComments.Remove(this);
                _Session.Entity = value;
                if (value != null)
                    value.SessionComments.Add(this);
                // SessionID follows the reference. Session 12 gives 12, and null gives 0.
                SessionID = value != null ? value.SessionID : default(int);
            }
        }

        [Association(Name = "Expert_SessionComment", Storage = "_Expert", ThisKey = "ExpertID", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert Expert
        {
            get { return _Expert.Entity; }
            set
            {
                // Same guard as Session, but moving a comment between experts touches no
                // collection on either expert.
                if (_Expert.Entity == value && _Expert.HasLoadedOrAssignedValue)
                    return;
                _Expert.Entity = value;
                // ExpertID becomes the expert's ExpertID, or 0 when set to null.
                ExpertID = value != null ? value.ExpertID : default(int);
            }
        }
    }
}
