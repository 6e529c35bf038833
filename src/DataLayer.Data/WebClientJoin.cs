/*
 * Maps a LINQ to SQL row that links a queue to a web client. QueueID is the primary key, so a
 * queue has at most one such row, while a web client holds a collection of them. Each association
 * setter keeps both ends and the foreign-key column in step.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.WebClientJoins")]
    public partial class WebClientJoin
    {
        private EntityRef<Queue> _Queue;
        private EntityRef<WebClient> _WebClient;

        [Column(IsPrimaryKey = true, DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int WebClientID { get; set; }

        [Association(Name = "Queue_WebClientJoin", Storage = "_Queue", ThisKey = "QueueID", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                var previous = _Queue.Entity;
                // Returns early only when the same entity is already loaded or assigned, so a
                // reference that was never loaded is still set even when it compares equal.
                if (previous == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                _Queue.Entity = null;
                if (previous != null)
                    previous.WebClientJoin = null;
                _Queue.Entity = value;
                if (value != null)
                    value.WebClientJoin = this;
                // Setting the queue to null sets QueueID to 0, the default of int.
                QueueID = value != null ? value.QueueID : default(int);
            }
        }

        [Association(Name = "WebClient_WebClientJoin", Storage = "_WebClient", ThisKey = "WebClientID", OtherKey = "WebClientID", IsForeignKey = true)]
        public WebClient WebClient
        {
            get { return _WebClient.Entity; }
            set
            {
                var previous = _WebClient.Entity;
                if (previous == value && _WebClient.HasLoadedOrAssignedValue)
                    return;
                // This moves the row from the old client's WebClientJoins to the new client's,
                // then copies the key; null leaves WebClientID at 0.
                _WebClient.Entity = null;
                if (previous != null)
                    previous.WebClientJoins.Remove(this);
                _WebClient.Entity = value;
                if (value != null)
                    value.WebClientJoins.Add(this);
                WebClientID = value != null ? value.WebClientID : default(int);
            }
        }
    }
}
