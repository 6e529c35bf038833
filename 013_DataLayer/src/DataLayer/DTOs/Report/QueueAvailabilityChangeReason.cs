namespace DataLayer.DTOs.Report
{
    public enum QueueAvailabilityChangeReason
    {
        Unknown,
        QueueStartedWaitingForPresence,
        QueueShutdown,
        ScheduleOffline,
        AlwaysOnMode,
        NoAgentsAvailable,
        AllAvailableAgentsAtMaxChatsPerDayLimit,
        AgentsAvailable,
        RefreshingAvailability,
    }
}
