namespace DataLayer.DTOs
{
    /// <summary>
    /// Values of QueueSchedule.ScheduleMode (see <see cref="ScheduleModes"/>).
    /// </summary>
    public enum ScheduleModeType
    {
        /// <summary>
        /// AlwaysOff shares its number with ScheduleModes.Availability, so casts between the two
        /// types keep values.
        /// </summary>
        AlwaysOff = ScheduleModes.Availability,
        Scheduled = ScheduleModes.Scheduled
    }
}
