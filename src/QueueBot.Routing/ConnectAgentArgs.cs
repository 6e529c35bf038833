using System;
using QueueBot.Interfaces;

namespace QueueBot.Routing
{
    /// <summary>
    /// A prompt sent to an agent (Expert) for a waiting session, open until AcceptTimeout (UTC).
    /// </summary>
    public class ConnectAgentArgs
    {
        public ConnectAgentArgs(ISession session, IExpert expert, DateTime acceptTimeout)
        {
            Session = session;
            Expert = expert;
            AcceptTimeout = acceptTimeout;
        }

        public ISession Session { get; }

        public IExpert Expert { get; }

        public DateTime AcceptTimeout { get; }
    }
}
