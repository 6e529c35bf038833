namespace Chime.Enums
{
    /// <summary>
    /// Values of QueueSchedule.ScheduleMode (an int; 1 is a weekly schedule).
    /// </summary>
    public static class ScheduleType
    {
        public const int NoSchedule = 0;
    }
}
