/*
 * Maps a seeker row of dbo.Seekers, with a generated key, a required GUID and optional name,
 * email, SIP and AD name texts. It also exposes the seeker's sessions as a set whose callbacks
 * update each session's back-reference.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.Seekers")]
    public partial class Seeker
    {
        private EntitySet<Session> _Sessions;

        public Seeker()
        {
            // The add callback points each session added to the set at this seeker. The remove
            // callback sets it to null, so the session's side follows changes made through the
            // set.
            _Sessions = new EntitySet<Session>(e => e.Seeker = this, e => e.Seeker = null);
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int SeekerID { get; set; }

        [Column(DbType = "UniqueIdentifier NOT NULL")]
        public Guid SeekerGUID { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string FirstName { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string LastName { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string Email { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string SIP { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string ADName { get; set; }

        [Association(Name = "Seeker_Session", Storage = "_Sessions", ThisKey = "SeekerID", OtherKey = "SeekerID")]
        public EntitySet<Session> Sessions
        {
            get { return _Sessions; }
            // Assign replaces the contents of the existing set with the given sessions and keeps
            // the set object and its callbacks.
            set { _Sessions.Assign(value); }
        }
    }
}
