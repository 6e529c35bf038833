using System;

namespace ChimeSH.Model
{
    public class HomePageSearchModel
    {
        public string Label;
        public int QueueId;
        /// <summary>
        /// Either ID may be null, while QueueId is zero rather than null when unset.
        /// </summary>
        public Nullable<int> BestMatchId;
        public Nullable<int> SuggestionId;
        public ResultType Type;
    }
}
