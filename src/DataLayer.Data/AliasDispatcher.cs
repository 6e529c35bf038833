/*
 * Maps a row of dbo.AliasDispatchers, linking a queue to a channel that serves as its dispatcher.
 * QueueID and DispatcherID together form the key. Both setters change only this side and its key
 * column; no collection on Channel or Queue is touched.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.AliasDispatchers")]
    public partial class AliasDispatcher
    {
        private EntityRef<Channel> _Channel;
        private EntityRef<Queue> _Queue;

        [Column(IsPrimaryKey = true, DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(IsPrimaryKey = true, DbType = "Int NOT NULL")]
        public int DispatcherID { get; set; }

        /// <summary>
        /// DispatcherID here joins ChannelID on the channel row.
        /// </summary>
        [Association(Name = "Channel_AliasDispatcher", Storage = "_Channel", ThisKey = "DispatcherID", OtherKey = "ChannelID", IsForeignKey = true)]
        public Channel Channel
        {
            get { return _Channel.Entity; }
            set
            {
                if (_Channel.Entity == value && _Channel.HasLoadedOrAssignedValue)
                    return;
                _Channel.Entity = value;
                // Clearing writes 0 into a primary-key column.
                DispatcherID = value != null ? value.ChannelID : default(int);
            }
        }

        [Association(Name = "Queue_AliasDispatcher", Storage = "_Queue", ThisKey = "QueueID", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                if (_Queue.Entity == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                _Queue.Entity = value;
                QueueID = value != null ? value.QueueID : default(int);
            }
        }
    }
}
