namespace DataLayer
{
    /// <summary>
    /// Codes in SessionExperts.DeclineReason (<see cref="DTOs.ExpertResponse"/>) for queries on the nullable column.
    /// </summary>
    public static class DeclineReasonEnum
    {
        /// <summary>
        /// Plain int constants compare directly with the int? column inside LINQ to SQL predicates.
        /// </summary>
        public const int DECLINED = (int)DTOs.ExpertResponse.Decline;
        public const int REJECTED = (int)DTOs.ExpertResponse.Ignore;
        public const int UNRESPONSIVE = (int)DTOs.ExpertResponse.Error;
    }
}
