/*
 * Reasons a queue's availability changed, as passed to ISessionLoggingData.LogQueueAvailability.
 */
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
        /// <summary>
        /// Each alias takes the value of the member it names, so QueueStop equals QueueShutdown
        /// (2). Enum.ToString on a shared value can return either name.
        /// </summary>
        QueueStart = QueueStartedWaitingForPresence, QueueStop = QueueShutdown, OffHoursLockout = ScheduleOffline, ExpertsUnavailable = NoAgentsAvailable, ExpertsMaxedForDay = AllAvailableAgentsAtMaxChatsPerDayLimit, ExpertAvailable = AgentsAvailable, ExpertAvailabilityUpdate = RefreshingAvailability,
    }
}
