/*
 * Holds an ordered list of suggestions for prioritising and rejects a list in which a SuggestionId
 * appears more than once. The two report types beside it are read-only holders pairing a
 * best-match tag name with per-suggestion up and down vote totals.
 */
namespace DataLayer.DTOs
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public class SuggestionPriorityModel
    {
        public List<Suggestion> SuggestionPriority;

        public SuggestionPriorityModel()
        {
        }

        /// <summary>
        /// Validates at once, so this constructor throws ArgumentException on duplicate ids; the
        /// list must be non-null.
        /// </summary>
        public SuggestionPriorityModel(List<Suggestion> suggestionPriority)
        {
            this.SuggestionPriority = suggestionPriority;
            this.Validate();
        }

        public void Validate()
        {
            // Distinct keeps the first suggestion for each id, so a shorter result means some id
            // repeats.
            var suggestionList = this.SuggestionPriority.Distinct(new SuggestionEqualityComparer()).ToList();
            if (suggestionList.Count != this.SuggestionPriority.Count)
            {
                // Except compares by reference, as Suggestion does not override Equals, so the
                // later copies of a repeated id remain; for ids 5, 7, 5, 7 as separate objects
                // these are the second 5 and the second 7.
                var duplicates = this.SuggestionPriority.Except(suggestionList);
                StringBuilder message = new StringBuilder("Suggestion priorities contain duplicate suggestion IDs: ");
                // Aggregate puts each next id in front, so the list comes out reversed: duplicates
                // 5 then 7 give "7, 5".
                message.AppendFormat(duplicates.Select(s => s.SuggestionId.ToString()).Aggregate((workingSentence, next) => next + ", " + workingSentence));
                throw new ArgumentException(message.ToString());
            }
        }

        /// <summary>
        /// Two suggestions count as equal when their SuggestionId matches; all other fields are
        /// ignored.
        /// </summary>
        private class SuggestionEqualityComparer : IEqualityComparer<Suggestion>
        {
            public bool Equals(Suggestion x, Suggestion y)
            {
                return x.SuggestionId == y.SuggestionId;
            }

            public int GetHashCode(Suggestion x)
            {
                return x.SuggestionId.GetHashCode();
            }
        }
    }

    public class BestMatchTagSuggestionsReport
    {
        public readonly string BestMatchTagName;
        public readonly List<SuggestionVotes> SuggestionVotes;

        public BestMatchTagSuggestionsReport(string bestMatchTagName, List<SuggestionVotes> suggestions)
        {
            this.BestMatchTagName = bestMatchTagName;
            this.SuggestionVotes = suggestions;
        }
    }

    public class SuggestionVotes
    {
        public readonly string Name;

        public readonly int UpVotes;

        public readonly int DownVotes;

        public SuggestionVotes(string name, int upVotes, int downVotes)
        {
            this.Name = name;
            this.UpVotes = upVotes;
            this.DownVotes = downVotes;
        }
    }
}
