namespace Chime.Interviews.Runtime
{
    /// <summary>
    /// Terminal result: ends the interview by routing the chat to the queue with this id.
    /// </summary>
    public class RouteToQueueResult : IInterviewResult
    {
        public int QueueId { get; }
        public bool IsTerminal => true;
        public string Title { get; set; }
        public bool WasAutomatic { get; set; }

        public RouteToQueueResult(int queueId)
        {
            QueueId = queueId;
        }
    }

    /// <summary>
    /// Terminal result: ends the interview without naming a queue, bot or tag.
    /// </summary>
    public class DoneResult : IInterviewResult
    {
        public bool IsTerminal => true;
        public string Title { get; set; }

        public bool WasAutomatic { get; set; }
    }

    public class RouteToBotResult : IInterviewResult
    {
        public bool IsTerminal => true;
        public string Title { get; set; }

        public bool WasAutomatic { get; set; }

        public string BotId { get; }

        public RouteToBotResult(string botId)
        {
            BotId = botId;
        }
    }

    public class RouteToTagResult : IInterviewResult
    {
        public string Tag { get; }
        public bool IsTerminal => true;
        public string Title { get; set; }

        public bool WasAutomatic { get; set; }

        public RouteToTagResult(string tag)
        {
            Tag = tag;
        }
    }

    /// <summary>
    /// Terminal result carrying both a queue id and a tag. Neither value is checked here, so either
    /// may be zero or null.
    /// </summary>
    public class QueueOrTagResult : IInterviewResult
    {
        public int QueueId { get; }
        public string Tag { get; }
        public bool IsTerminal => true;
        public bool WasAutomatic { get; set; }
        public string Title { get; set; }

        public QueueOrTagResult(int queueId, string tag)
        {
            QueueId = queueId;
            Tag = tag;
        }
    }

    /// <summary>
    /// Non-terminal: the interview keeps running and restarts from its root.
    /// </summary>
    public class GotoRootResult : IInterviewResult
    {
        public bool IsTerminal => false;
        public string Title { get; set; }
        public bool WasAutomatic { get; set; }
    }

    /// <summary>
    /// Non-terminal: the interview continues at the node with this id, stored exactly as passed.
    /// </summary>
    public class GotoNodeResult : IInterviewResult
    {
        public string NodeID { get; }
        public bool IsTerminal => false;
        public string Title { get; set; }

        public bool WasAutomatic { get; set; }

        public GotoNodeResult(string id)
        {
            NodeID = id;
        }
    }

    public class GoBackResult : IInterviewResult
    {
        public bool IsTerminal => false;
        public string Title { get; set; }

        public bool WasAutomatic { get; set; }
    }

    public class RepeatResult : IInterviewResult
    {
        public bool IsTerminal => false;
        public string Title { get; set; }
        public bool WasAutomatic { get; set; }
    }
}
