/*
 * Maps a text row of dbo.QueueTextResourceValues that belongs to one queue and holds a resource
 * type number, an optional content type and the text. Setting Queue keeps three things in step:
 * the object reference, the queue's QueueTextResourceValues collection and the QueueId key.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.QueueTextResourceValues")]
    public partial class QueueTextResourceValue
    {
        /// <summary>
        /// Holds the owning queue; it is empty until the queue is loaded or assigned.
        /// </summary>
        private EntityRef<Queue> _Queue;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int Id { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueId { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int ResourceType { get; set; }

        [Column(DbType = "NVarChar(100)")]
        public string ContentType { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Text { get; set; }

        [Association(Name = "Queue_QueueTextResourceValue", Storage = "_Queue", ThisKey = "QueueId", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                var previous = _Queue.Entity;
                // Skips the work when this queue is already loaded or assigned, which also ends
                // the re-entry that occurs when adding to the queue's collection sets this
                // property again.
                if (previous == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                // Clearing the reference before Remove means a re-entrant assignment of null meets
                // the guard and returns.
                _Queue.Entity = null;
                if (previous != null)
                    previous.QueueTextResourceValues.Remove(this);
                _Queue.Entity = value;
                if (value != null)
                    value.QueueTextResourceValues.Add(this);
                // The key follows the reference. A queue with QueueID 7 gives 7, and null gives 0.
                QueueId = value != null ? value.QueueID : default(int);
            }
        }
    }
}
