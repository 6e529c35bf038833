/*
 * Maps one dbo.ChatRoomMessages row: message text sent in a queue's room, a manager-room flag and
 * a UTC timestamp. The sender is kept both as the SenderExpertID column and as an Expert reference
 * that LINQ to SQL loads or that callers assign.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.ChatRoomMessages")]
    public partial class ChatRoomMessage
    {
        private EntityRef<Expert> _Expert;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int SenderExpertID { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string MessageText { get; set; }

        [Column(DbType = "Bit NOT NULL")]
        public bool IsManagerRoom { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime TimeStampUTC { get; set; }

        [Association(Name = "Expert_ChatRoomMessage", Storage = "_Expert", ThisKey = "SenderExpertID", OtherKey = "ExpertID", IsForeignKey = true)]
        public Expert Expert
        {
            get { return _Expert.Entity; }
            // One-sided setter: only this reference and SenderExpertID change. Assigning null
            // stores 0, because the column is not nullable.
            set
            {
                // On a new object whose reference was never loaded or set, assigning null still
                // runs the body, because HasLoadedOrAssignedValue is still false.
                if (_Expert.Entity == value && _Expert.HasLoadedOrAssignedValue)
                    return;
                _Expert.Entity = value;
                SenderExpertID = value != null ? value.ExpertID : default(int);
            }
        }
    }
}
