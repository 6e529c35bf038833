namespace DataLayer.DTOs
{
    /// <summary>
    /// These are plain int constants rather than an enum, so any int compiles here. MaxChats is the
    /// only negative value.
    /// </summary>
    public static class ExpertStatus
    {
        /// <summary>
        /// Exceed the number of concurrent chats
        /// </summary>
        public const int MaxChats = -1;

        /// <summary>
        /// Availability
        /// </summary>
        public const int Available = 0;

        /// <summary>
        /// Disabled
        /// </summary>
        public const int Disabled = 1;

        /// <summary>
        /// Unavailable
        /// </summary>
        public const int Unavailable = 2;

        /// <summary>
        /// Online but has done his max chats for the day
        /// </summary>
        public const int NoChats = 3;
    }
}
