/*
 * Notification for the agent UI, made of a level string and a message, built through three static
 * factory methods.
 */
namespace QueueBot.Interfaces.HubInterfaces
{
    public class AgentNotificationMessage //maps to TS
    {
        /// <summary>
        /// The factories set only "success", "warn" or "error"; the warning level is "warn", not
        /// "warning".
        /// </summary>
        public string Level { get; set; }
        public string Message { get; set; }

        public static AgentNotificationMessage Success(string msg)
        {
            return new AgentNotificationMessage() { Level = "success", Message = msg };
        }
        public static AgentNotificationMessage Warning(string msg)
        {
            return new AgentNotificationMessage() { Level = "warn", Message = msg };
        }
        public static AgentNotificationMessage Error(string msg)
        {
            return new AgentNotificationMessage() { Level = "error", Message = msg };
        }
    }
}
