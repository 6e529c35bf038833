using System.Collections.Generic;
using System.Threading.Tasks;

namespace QueueBot.Interfaces
{
    public interface IIncomingChatConnection
    {
        /// <summary>
        ///  links a session guid with an incoming endpoint for an incoming chat
        /// </summary>
        string ChatSessionGuid { get; }
        int QueueId { get; }
        string QueueName { get; }
        string SeekerUri { get; }
        IReadOnlyDictionary<string,string> SeekerData { get; }

        /// <summary>
        /// Promote binds this connection to an ISession and returns an IInboundConnection; Abort is
        /// the asynchronous alternative.
        /// </summary>
        IInboundConnection Promote(ISession session);

        Task Abort();
    }
}
