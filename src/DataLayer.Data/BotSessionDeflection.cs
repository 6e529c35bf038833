/*
 * Maps a row of dbo.BotSessionDeflections: one record of a bot handling a session in a queue. It
 * stores whether the bot deflected the session, an optional UTC start time and a required UTC
 * record time. The Session and BotRegistry references keep each parent's BotSessionDeflections set
 * in step. QueueId is a plain column with no reference object.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.BotSessionDeflections")]
    public partial class BotSessionDeflection
    {
        private EntityRef<Session> _Session;
        private EntityRef<BotRegistry> _BotRegistry;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int SessionId { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueId { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int DeflectedByBotId { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool WasDeflected { get; set; }

        [Column(DbType = "DateTime")]
        public DateTime? StartedTimestampUtc { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime TimestampUtc { get; set; }

        /// <summary>
        /// SessionId here joins SessionID on the session; the casing differs.
        /// </summary>
        [Association(Name = "Session_BotSessionDeflection", Storage = "_Session", ThisKey = "SessionId", OtherKey = "SessionID", IsForeignKey = true)]
        public Session Session
        {
            get { return _Session.Entity; }
            set
            {
                var previous = _Session.Entity;
                if (previous == value && _Session.HasLoadedOrAssignedValue)
                    return;
                // Cleared before Remove so the re-entrant null assignment returns at once.
                _Session.Entity = null;
                if (previous != null)
                    previous.BotSessionDeflections.Remove(this);
                _Session.Entity = value;
                if (value != null)
                    value.BotSessionDeflections.Add(this);
                // Detaching writes 0, since SessionId is not nullable.
                SessionId = value != null ? value.SessionID : default(int);
            }
        }

        /// <summary>
        /// DeflectedByBotId joins the registry row's ID.
        /// </summary>
        [Association(Name = "BotRegistry_BotSessionDeflection", Storage = "_BotRegistry", ThisKey = "DeflectedByBotId", OtherKey = "ID", IsForeignKey = true)]
        public BotRegistry BotRegistry
        {
            get { return _BotRegistry.Entity; }
            set
            {
                var previous = _BotRegistry.Entity;
                if (previous == value && _BotRegistry.HasLoadedOrAssignedValue)
                    return;
                // Same detach-then-attach steps against the registry's BotSessionDeflections set.
                _BotRegistry.Entity = null;
                if (previous != null)
                    previous.BotSessionDeflections.Remove(this);
                _BotRegistry.Entity = value;
                if (value != null)
                    value.BotSessionDeflections.Add(this);
                DeflectedByBotId = value != null ? value.ID : default(int);
            }
        }
    }
}
