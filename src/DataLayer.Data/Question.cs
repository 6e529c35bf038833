/*
 * Maps a dbo.Questions row and the sessions that reference it.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    /// <summary>The seeker's question of a session; <see cref="Questions"/> holds its text.</summary>
    [Table(Name = "dbo.Questions")]
    public partial class Question
    {
        private EntitySet<Session> _Sessions;

        public Question()
        {
            // Adding a session sets its Question to this instance; removing it sets that property
            // to null.
            _Sessions = new EntitySet<Session>(e => e.Question = this, e => e.Question = null);
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int QuestionID { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Questions { get; set; }

        /// <summary>
        /// The nullable SessionID is independent of Sessions. That collection comes from Session
        /// rows whose QuestionID points here, so the two links can differ.
        /// </summary>
        [Column(DbType = "Int")]
        public int? SessionID { get; set; }

        [Association(Name = "Question_Session", Storage = "_Sessions", ThisKey = "QuestionID", OtherKey = "QuestionID")]
        public EntitySet<Session> Sessions
        {
            get { return _Sessions; }
            set { _Sessions.Assign(value); }
        }
    }
}
