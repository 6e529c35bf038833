/*
 * Maps one vote of dbo.SuggestionVotes on a suggestion: up or down, with a required date. Setting
 * Suggestion keeps the reference, the suggestion's SuggestionVotes collection and SuggestionID in
 * step.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace DataLayer.Data
{
    [Table(Name = "dbo.SuggestionVotes")]
    public partial class SuggestionVote
    {
        private EntityRef<Suggestion> _Suggestion;

        [Column(IsPrimaryKey = true, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "Int NOT NULL IDENTITY")]
        public int ID { get; set; }

        [Column(DbType = "Int NOT NULL")]
        public int SuggestionID { get; set; }

        /// <summary>
        /// True for an up vote and false for a down vote; the column cannot be null.
        /// </summary>
        [Column(DbType = "Bit NOT NULL")]
        public bool IsUpVote { get; set; }

        [Column(DbType = "DateTime NOT NULL")]
        public DateTime VoteDate { get; set; }

        [Association(Name = "Suggestion_SuggestionVote", Storage = "_Suggestion", ThisKey = "SuggestionID", OtherKey = "SuggestionID", IsForeignKey = true)]
        public Suggestion Suggestion
        {
            get { return _Suggestion.Entity; }
            set
            {
                var previous = _Suggestion.Entity;
                // Same suggestion already loaded or assigned: return. This ends re-entry from
                // SuggestionVotes.Add.
                if (previous == value && _Suggestion.HasLoadedOrAssignedValue)
                    return;
                // Clearing first makes a re-entrant null assignment during Remove stop at the
                // guard.
                _Suggestion.Entity = null;
                if (previous != null)
                    previous.SuggestionVotes.Remove(this);
                _Suggestion.Entity = value;
                if (value != null)
                    value.SuggestionVotes.Add(this);
                // Suggestion 8 gives SuggestionID 8, and null gives 0.
                SuggestionID = value != null ? value.SuggestionID : default(int);
            }
        }
    }
}
