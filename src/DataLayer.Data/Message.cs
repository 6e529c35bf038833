/*
 * Maps a dbo.Messages row: one chat message of a Session, optionally tied to a SessionExpert, with
 * sender details, send time and an optional sentiment score. The Session setter keeps the
 * session's Messages collection and SessionID in agreement. The SessionExpert setter only rewrites
 * SessionExpertID.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    /// <summary>A chat message; <see cref="Message1"/> is the column [Message].</summary>
    [Table(Name = "dbo.Messages")]
    public partial class Message
    {
        private EntityRef<Session> _Session;
        private EntityRef<SessionExpert> _SessionExpert;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int MessageID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int SessionID { get; set; }

        [Column(DbType = "Int")]
        public int? SessionExpertID { get; set; }

        /// <summary>
        /// SeekerID is a plain required column with no reference property in this class.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int SeekerID { get; set; }

        [Column(Name = "Message", DbType = "NVarChar(MAX)")]
        public string Message1 { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string SenderURI { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool SentBySeeker { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime SentTime { get; set; }

        /// <summary>
        /// The nullable Float column maps to double?; null means no score was stored.
        /// </summary>
        [Column(DbType = "Float")]
        public double? SentimentScore { get; set; }

        [Association(Name = "Session_Message", Storage = "_Session", ThisKey = "SessionID", OtherKey = "SessionID", IsForeignKey = true)]
        public Session Session
        {
            get { return _Session.Entity; }
            // The setter removes the message from the old session's Messages and then adds it to
            // the new one's. The reference is cleared first, so any callback from Remove that
            // assigns null here meets the guard and returns.
            set
            {
                var previous = _Session.Entity;
                if (previous == value && _Session.HasLoadedOrAssignedValue)
                    return;
                _Session.Entity = null;
                if (previous != null)
                    previous.Messages.Remove(this);
                _Session.Entity = value;
                if (value != null)
                    value.Messages.Add(this);
                // Assigning null stores SessionID 0.
                SessionID = value != null ? value.SessionID : default(int);
            }
        }

        [Association(Name = "SessionExpert_Message", Storage = "_SessionExpert", ThisKey = "SessionExpertID", OtherKey = "SessionExpertID", IsForeignKey = true)]
        public SessionExpert SessionExpert
        {
            get { return _SessionExpert.Entity; }
            set
            {
                if (_SessionExpert.Entity == value && _SessionExpert.HasLoadedOrAssignedValue)
                    return;
                _SessionExpert.Entity = value;
                // Assigning null stores null, because the column is nullable.
                SessionExpertID = value != null ? value.SessionExpertID : default(int?);
            }
        }
    }
}
