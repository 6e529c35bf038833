namespace DataLayer
{
    /// <summary>
    /// Codes in SessionExperts.DeclineReason (<see cref="DTOs.ExpertResponse"/>) of offers an agent did not take.
    /// </summary>
    public enum DeclineReason
    {
        /// <summary>
        /// Each value equals its ExpertResponse code, so stored codes cast directly.
        /// </summary>
        Rejected = (int)DTOs.ExpertResponse.Ignore,
        NetworkError = (int)DTOs.ExpertResponse.Error,
        SeekerDroppedQueue = (int)DTOs.ExpertResponse.Dropped
    }
}
