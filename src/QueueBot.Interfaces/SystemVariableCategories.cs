/*
 * Holds the Category attribute values that group system variables into session, queue statistics,
 * queue configuration and system data.
 */
namespace QueueBot.Interfaces
{
    public static class SystemVariableCategories
    {
        public const string Session = "Session";

        public const string QueueStats = "QueueStats";

        public const string QueueConfig = "QueueConfig";

        public const string System = "System";
    }
}
