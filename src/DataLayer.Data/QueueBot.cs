/*
 * Maps a row of dbo.QueueBots, which attaches a registered bot to a queue at a conversation stage
 * and records when it was added and by which expert. The Queue and BotRegistry references are
 * two-way and keep their QueueBots collections in step, while the Expert reference only sets
 * AddedBy. Key properties here use Id casing, but the Queue association still joins to the queue's
 * QueueID.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QueueBots")]
    public partial class QueueBot
    {
        private EntityRef<Queue> _Queue;
        private EntityRef<BotRegistry> _BotRegistry;
        private EntityRef<Expert> _Expert;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueId { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int BotRegistryId { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int ConversationStage { get; set; }

        /// <summary>
        /// This is stored as a plain DateTime; only the name marks it as UTC, and nothing here
        /// converts it.
        /// </summary>
        [Column(DbType = "DateTime NOT NULL")]
        public DateTime AddedUtc { get; set; }

        /// <summary>
        /// This holds the adding expert's ExpertID and is the key behind the Expert association, so
        /// setting Expert overwrites it.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int AddedBy { get; set; }

        [Association(Name = "Queue_QueueBot", Storage = "_Queue", ThisKey = "QueueId", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                var previous = _Queue.Entity;
                // Reassigning the same loaded queue returns early and leaves both QueueBots
                // collections untouched.
                if (previous == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                _Queue.Entity = null;
                if (previous != null)
                    previous.QueueBots.Remove(this);
                _Queue.Entity = value;
                if (value != null)
                    value.QueueBots.Add(this);
                QueueId = value != null ? value.QueueID : default(int);
            }
        }

        /// <summary>
        /// BotRegistry is matched on its ID column, so the setter copies value.ID into
        /// BotRegistryId.
        /// </summary>
        [Association(Name = "BotRegistry_QueueBot", Storage = "_BotRegistry", ThisKey = "BotRegistryId", OtherKey = "ID", IsForeignKey = true)]
        public BotRegistry BotRegistry
        {
            get { return _BotRegistry.Entity; }
            set
            {
                var previous = _BotRegistry.Entity;
                if (previous == value && _BotRegistry.HasLoadedOrAssignedValue)
                    return;
                // The reference is cleared first, then the row leaves the old registry's QueueBots
                // and joins the new registry's, and only after that does the key change.
                _BotRegistry.Entity = null;
                if (previous != null)
                    previous.QueueBots.Remove(this);
                _BotRegistry.Entity = value;
                if (value != null)
                    value.QueueBots.Add(this);
                BotRegistryId = value != null ? value.ID : default(int);
            }
        }

        [Association(Name = "Expert_QueueBot", Storage = "_Expert", ThisKey = "AddedBy", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert Expert
        {
            get { return _Expert.Entity; }
            set
            {
                if (_Expert.Entity == value && _Expert.HasLoadedOrAssignedValue)
                    return;
                _Expert.Entity = value;
                // Clearing Expert sets AddedBy to 0, because the column is not nullable.
                AddedBy = value != null ? value.ExpertID : default(int);
            }
        }
    }
}
