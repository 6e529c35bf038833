/*
 * Hands out new Session instances through the ISession interface, with no further setup.
 */
using QueueBot.Interfaces;

namespace QueueBot.Core
{
    public static class SessionFactory
    {
        public static ISession CreateSession(string seekerID, IIncomingChatConnection inboundCall, IIMQueue queue)
        {
            return new Session(seekerID, inboundCall, queue);
        }
    }
}
