/*
 * Defines the suggestion data exchanged with callers, built from a database suggestion together
 * with its author's name and vote totals, plus checks that a create or edit request carries the
 * required text fields. SuggestionSettingsModel beside it holds display options: sorting by up
 * votes, showing untagged suggestions on the guest dashboard, and the view mode.
 */
namespace DataLayer.DTOs
{
    using System;
    using System.Linq;
    using Chime.Enums;
    using Chime.Utils;

    public class Suggestion
    {
        public int SuggestionId;

        public int QueueId;

        public string Name;

        public string Description;

        public string ExternalLink;

        public int Priority;

        public Chime.Enums.SuggestionType SuggestionType;

        public int LanguageId;

        public string CreatedByUserDN;

        public int CreatedByUserId;

        public DateTime CreatedDate;

        public int UpVotes;

        public int DownVotes;

        public bool IsArchived;

        public int? BestMatchId;

        public Suggestion()
        {
        }

        /// <summary>
        /// Internal, so only this assembly converts database rows; dbSuggestion.Expert and
        /// SuggestionVotes are both read and must be reachable.
        /// </summary>
        internal Suggestion(int? bestMatchId, DataLayer.Data.Suggestion dbSuggestion)
        {
            this.SuggestionId = dbSuggestion.SuggestionID;
            this.QueueId = dbSuggestion.QueueID;
            // Null text becomes an empty string so callers never see null in Name, Description or
            // ExternalLink.
            this.Name = dbSuggestion.Name ?? string.Empty;
            this.Description = dbSuggestion.Description ?? string.Empty;
            this.ExternalLink = dbSuggestion.ExternalLink ?? string.Empty;
            this.Priority = dbSuggestion.Priority;
            // Cast straight from the stored int, with no check that the value is a defined member.
            this.SuggestionType = (Chime.Enums.SuggestionType)dbSuggestion.SuggestionType;
            this.LanguageId = dbSuggestion.LanguageID;
            // The author's first and last names joined by a space, with missing parts empty, e.g.
            // "Ann" and null give "Ann " and two nulls give " ".
            this.CreatedByUserDN = (dbSuggestion.Expert.FirstName ?? string.Empty) + " " + (dbSuggestion.Expert.LastName ?? string.Empty);
            this.CreatedByUserId = dbSuggestion.CreatedByUserID;
            // DateTime.ToUniversalTime treats a value of Unspecified kind as local time before
            // converting it.
            this.CreatedDate = dbSuggestion.CreatedDate.ToUniversalTime();
            // Counting an empty set already yields 0, so each branch pair gives the same result;
            // e.g. votes up, up, down give UpVotes 2 and DownVotes 1.
            if (dbSuggestion.SuggestionVotes.Any())
            {
                this.UpVotes = dbSuggestion.SuggestionVotes.Count(vote => vote.IsUpVote);
            }
            else
            {
                this.UpVotes = 0;
            }

            if (dbSuggestion.SuggestionVotes.Any())
            {
                this.DownVotes = dbSuggestion.SuggestionVotes.Count(vote => !vote.IsUpVote);
            }
            else
            {
                this.DownVotes = 0;
            }

            // -1 is treated as no best match and stored as null, so BestMatchId is either a real
            // id or null.
            if (bestMatchId.HasValue && bestMatchId.Value == -1)
            {
                bestMatchId = null;
            }

            this.BestMatchId = bestMatchId;
            this.IsArchived = dbSuggestion.IsArchived;
        }

        /// <summary>
        /// Checks Name, Description and ExternalLink in that order and throws
        /// NullReferenceException for the first one that is null or empty.
        /// </summary>
        public void ValidateCreateSuggestionModel()
        {
            if (string.IsNullOrEmpty(this.Name))
            {
                throw new NullReferenceException("To create a suggestion Name must be provided.");
            }

            if (string.IsNullOrEmpty(this.Description))
            {
                throw new NullReferenceException("To create a suggestion Description must be provided.");
            }

            if (string.IsNullOrEmpty(this.ExternalLink))
            {
                throw new NullReferenceException("To create a suggestion ExternalLink must be provided.");
            }
        }

        /// <summary>
        /// Applies the same three checks, in the same order and with the same messages, as
        /// ValidateCreateSuggestionModel.
        /// </summary>
        public void ValidateEditSuggestionModel()
        {
            if (string.IsNullOrEmpty(this.Name))
            {
                throw new NullReferenceException("To create a suggestion Name must be provided.");
            }

            if (string.IsNullOrEmpty(this.Description))
            {
                throw new NullReferenceException("To create a suggestion Description must be provided.");
            }

            if (string.IsNullOrEmpty(this.ExternalLink))
            {
                throw new NullReferenceException("To create a suggestion ExternalLink must be provided.");
            }
        }
    }

    public class SuggestionSettingsModel
    {
        public bool SortByUpVotes;

        public bool ShowUnTaggedSuggestionsOnGuestDashboard;

        public SuggestionViewMode SuggestionViewMode;

        public SuggestionSettingsModel()
        {
        }
    }
}
