/*
 * Maps an uploaded file record of dbo.UploadedFiles for a session, holding a path and a required
 * upload time. Setting Session keeps the reference, the session's UploadedFiles collection and
 * SessionId in step.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.UploadedFiles")]
    public partial class UploadedFile
    {
        private EntityRef<Session> _Session;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int FileId { get; set; }

        /// <summary>
        /// Spelled SessionId here but joined to Session.SessionID through the association.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int SessionId { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string FilePath { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime Uploaded { get; set; }

        [Association(Name = "Session_UploadedFile", Storage = "_Session", ThisKey = "SessionId", OtherKey = "SessionID", IsForeignKey = true)]
        public Session Session
        {
            get { return _Session.Entity; }
            set
            {
                var previous = _Session.Entity;
                // Returns on the same session once it is loaded or assigned, ending re-entry from
                // UploadedFiles.Add.
                if (previous == value && _Session.HasLoadedOrAssignedValue)
                    return;
                // Cleared first so a null assignment triggered by Remove returns at the guard.
                _Session.Entity = null;
                if (previous != null)
                    previous.UploadedFiles.Remove(this);
                _Session.Entity = value;
                if (value != null)
                    value.UploadedFiles.Add(this);
                // Session 21 gives SessionId 21, and null gives 0.
                SessionId = value != null ? value.SessionID : default(int);
            }
        }
    }
}
