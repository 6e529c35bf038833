/*
 * Maps a row of dbo.Channels: a URI with its channel type, dispatcher type, connection settings
 * and an archived flag, plus the queues keyed to it. The ChannelType and DispatcherType setters
 * change only this side and their key columns. The Queues set's callbacks set or clear each
 * queue's Channel reference.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.Channels")]
    public partial class Channel
    {
        private EntityRef<ChannelType> _ChannelType;
        private EntityRef<DispatcherType> _DispatcherType;
        private EntitySet<Queue> _Queues;

        public Channel()
        {
            // Adding a queue here assigns its Channel, and removing one clears it.
            _Queues = new EntitySet<Queue>(e => e.Channel = this, e => e.Channel = null);
        }

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ChannelID { get; set; }

        [Column(DbType = "NVarChar(250) NOT NULL", CanBeNull = false)]
        public string URI { get; set; }

        /// <summary>
        /// The column and the key it joins are both named ChannelTypesID.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int ChannelTypesID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int DispatcherTypeID { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string ConnectionInfo { get; set; }

        [Column(DbType = "NVarChar(500)")]
        public string Description { get; set; }

        [Column(DbType = "NVarChar(500)")]
        public string Domain { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string ServerFQDN { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string Username { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Password { get; set; }

        /// <summary>
        /// Nullable, so a channel can be verified, not verified, or not yet checked.
        /// </summary>
        [Column(DbType = "Bit")]
        public bool? IsVerified { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsArchived { get; set; }

        [Association(Name = "ChannelType_Channel", Storage = "_ChannelType", ThisKey = "ChannelTypesID", OtherKey = "ChannelTypesID", IsForeignKey = true)]
        public ChannelType ChannelType
        {
            get { return _ChannelType.Entity; }
            set
            {
                if (_ChannelType.Entity == value && _ChannelType.HasLoadedOrAssignedValue)
                    return;
                _ChannelType.Entity = value;
                // Only this side changes; clearing writes 0 into the non-nullable ChannelTypesID.
                ChannelTypesID = value != null ? value.ChannelTypesID : default(int);
            }
        }

        [Association(Name = "DispatcherType_Channel", Storage = "_DispatcherType", ThisKey = "DispatcherTypeID", OtherKey = "DispatcherTypeID", IsForeignKey = true)]
        public DispatcherType DispatcherType
        {
            get { return _DispatcherType.Entity; }
            set
            {
                if (_DispatcherType.Entity == value && _DispatcherType.HasLoadedOrAssignedValue)
                    return;
                _DispatcherType.Entity = value;
                // Clearing writes 0 into the non-nullable DispatcherTypeID.
                DispatcherTypeID = value != null ? value.DispatcherTypeID : default(int);
            }
        }

        /// <summary>
        /// On the queue side the key is ChannelsID, so this set holds queues whose ChannelsID
        /// equals this ChannelID.
        /// </summary>
        [Association(Name = "Channel_Queue", Storage = "_Queues", ThisKey = "ChannelID", OtherKey = "ChannelsID")]
        public EntitySet<Queue> Queues
        {
            get { return _Queues; }
            set { _Queues.Assign(value); }
        }
    }
}
