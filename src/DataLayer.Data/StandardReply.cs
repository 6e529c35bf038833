/*
 * Maps a standard reply of dbo.StandardReplies that belongs to a queue, a language and a reply
 * type, with optional name, description, body, embed and source texts. The Queue setter also keeps
 * the queue's StandardReplies collection in step. The Language and StandardReplyType setters only
 * set their reference and key. Each setter writes its key column from the assigned entity, or 0
 * for null.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.StandardReplies")]
    public partial class StandardReply
    {
        /// <summary>
        /// Each reference stays empty until it is loaded or assigned, and the setter guards test
        /// exactly that.
        /// </summary>
        private EntityRef<Queue> _Queue;
        private EntityRef<Language> _Language;
        private EntityRef<StandardReplyType> _StandardReplyType;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ReplyID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int QueueID { get; set; }

        [Column(DbType = "NVarChar(250)")]
        public string Name { get; set; }

        [Column(DbType = "NVarChar(500)")]
        public string Description { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Body { get; set; }

        [Column(DbType = "NVarChar(MAX)")]
        public string Embed { get; set; }

        [Column(DbType = "NVarChar(500)")]
        public string Source { get; set; }

        /// <summary>
        /// Matched against Language.LanguagesID; the key names differ on the two sides.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int LanguageID { get; set; }

        /// <summary>
        /// Matched against StandardReplyType.TypeID through the association below.
        /// </summary>
        [Column(DbType = "Int NOT NULL")]
        public int TypeID { get; set; }

        [Association(Name = "Queue_StandardReply", Storage = "_Queue", ThisKey = "QueueID", OtherKey = "QueueID", IsForeignKey = true)]
        public Queue Queue
        {
            get { return _Queue.Entity; }
            set
            {
                var previous = _Queue.Entity;
                // Returns for the same queue once it is loaded or assigned, which ends the
                // re-entry from StandardReplies.Add.
                if (previous == value && _Queue.HasLoadedOrAssignedValue)
                    return;
                // Cleared before removal so a null assignment made during Remove returns at the
                // guard.
                _Queue.Entity = null;
                if (previous != null)
                    previous.StandardReplies.Remove(this);
                _Queue.Entity = value;
                if (value != null)
                    value.StandardReplies.Add(this);
                // A queue with QueueID 2 gives QueueID 2, and null gives 0.
                QueueID = value != null ? value.QueueID : default(int);
            }
        }

        [Association(Name = "Language_StandardReply", Storage = "_Language", ThisKey = "LanguageID", OtherKey = "LanguagesID", IsForeignKey = true)]
        public Language Language
        {
            get { return _Language.Entity; }
            set
            {
                // No collection on Language is touched, so this is a one-sided link.
                if (_Language.Entity == value && _Language.HasLoadedOrAssignedValue)
                    return;
                _Language.Entity = value;
                // Takes LanguagesID from the language: language 1 gives LanguageID 1, and null
                // gives 0.
                LanguageID = value != null ? value.LanguagesID : default(int);
            }
        }

        [Association(Name = "StandardReplyType_StandardReply", Storage = "_StandardReplyType", ThisKey = "TypeID", OtherKey = "TypeID", IsForeignKey = true)]
        public StandardReplyType StandardReplyType
        {
            get { return _StandardReplyType.Entity; }
            set
            {
                // Like Language, this updates only this reply's reference and TypeID.
                if (_StandardReplyType.Entity == value && _StandardReplyType.HasLoadedOrAssignedValue)
                    return;
                _StandardReplyType.Entity = value;
                // A type with TypeID 4 gives TypeID 4, and null gives 0.
                TypeID = value != null ? value.TypeID : default(int);
            }
        }
    }
}
