namespace DataLayer
{
    /// <summary>
    /// Codes in SessionExperts.DeclineReason (beside <see cref="DTOs.ExpertResponse"/>) for sessions an agent ended or handed on.
    /// </summary>
    public enum ExpertDeclineReason
    {
        /// <summary>
        /// Shares the value of ExpertResponse.Killed, so both store the same code.
        /// </summary>
        ExpertKill = (int)DTOs.ExpertResponse.Killed,
        Kill = 11,
        Transferred = 12
    }
}
