namespace QueueBot.Base
{
    /// <summary>
    /// Argument checks: Guard.Against.Null(value, nameof(value)).
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// A single shared instance serves every check.
        /// </summary>
        public static GuardClause Against { get; } = new GuardClause();
    }
}
