/*
 * Maps link rows of dbo.SuggestionBestMatchJoins that pair a suggestion with a QueueBestMatchJoin
 * row. The two keys together form the primary key. The Suggestion setter keeps the suggestion's
 * SuggestionBestMatchJoins collection and SuggestionID in step. The QueueBestMatchJoin setter only
 * sets its reference and QueueBestMatchID.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.SuggestionBestMatchJoins")]
    public partial class SuggestionBestMatchJoin
    {
        private EntityRef<Suggestion> _Suggestion;
        private EntityRef<QueueBestMatchJoin> _QueueBestMatchJoin;

        /// <summary>
        /// Half of the composite key, with QueueBestMatchID. A pair can appear only once.
        /// </summary>
        [Column(IsPrimaryKey = true, DbType = "Int NOT NULL")]
        public int SuggestionID { get; set; }

        /// <summary>
        /// Refers to QueueBestMatchJoin.ID, not to a column of the same name.
        /// </summary>
        [Column(IsPrimaryKey = true, DbType = "Int NOT NULL")]
        public int QueueBestMatchID { get; set; }

        [Association(Name = "Suggestion_SuggestionBestMatchJoin", Storage = "_Suggestion", ThisKey = "SuggestionID", OtherKey = "SuggestionID", IsForeignKey = true)]
        public Suggestion Suggestion
        {
            get { return _Suggestion.Entity; }
            set
            {
                var previous = _Suggestion.Entity;
                // Returns on the same suggestion once it is loaded or assigned, which stops the
                // recursion from SuggestionBestMatchJoins.Add.
                if (previous == value && _Suggestion.HasLoadedOrAssignedValue)
                    return;
                // Cleared before Remove so that a null assignment made inside it returns at the
                // guard.
                _Suggestion.Entity = null;
                if (previous != null)
                    previous.SuggestionBestMatchJoins.Remove(this);
                _Suggestion.Entity = value;
                if (value != null)
                    value.SuggestionBestMatchJoins.Add(this);
                // Suggestion 11 gives SuggestionID 11, and null gives 0.
                SuggestionID = value != null ? value.SuggestionID : default(int);
            }
        }

        [Association(Name = "QueueBestMatchJoin_SuggestionBestMatchJoin", Storage = "_QueueBestMatchJoin", ThisKey = "QueueBestMatchID", OtherKey = "ID", IsForeignKey = true)]
        public QueueBestMatchJoin QueueBestMatchJoin
        {
            get { return _QueueBestMatchJoin.Entity; }
            set
            {
                // This side changes no collection on QueueBestMatchJoin.
                if (_QueueBestMatchJoin.Entity == value && _QueueBestMatchJoin.HasLoadedOrAssignedValue)
                    return;
                _QueueBestMatchJoin.Entity = value;
                // The key is read from the target's ID. A target with ID 6 gives 6, and null gives
                // 0.
                QueueBestMatchID = value != null ? value.ID : default(int);
            }
        }
    }
}
