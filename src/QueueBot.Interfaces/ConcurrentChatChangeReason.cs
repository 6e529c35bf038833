/*
 * Reasons a concurrent chat count changes; the many alias names share five values, e.g. Answered
 * equals ExpertJoined (4), so a switch cannot list them as separate cases.
 */
namespace QueueBot.Interfaces
{
    public enum ConcurrentChatChangeReason
    {
        ExpertPrompted = 1,
        ExpertDeclined = 2,
        ChatEnded = 3,
        ExpertJoined = 4,
        ExpertLeft = 5,
        ChatJoined = ExpertJoined, ChatDisconnected = ExpertLeft, Answered = ExpertJoined, Reject = ExpertDeclined, End = ChatEnded, Requeue = ExpertPrompted, TimeoutTransfer = ExpertLeft, TERMINATED = ChatEnded
    }
}
