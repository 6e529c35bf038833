/*
 * Declares the callbacks an agent session receives: batches of UI messages, a session-ended event,
 * and notifications.
 */
using System.Collections.Generic;

namespace QueueBot.Interfaces.HubInterfaces
{
    public interface IAgentSessionHubClient
    {
        void OnMessages(List<AgentUIMessage> msgs);
        void OnSessionEnded(SessionEndedEvent sessionEndedEvent);
        void OnNotify(AgentNotificationMessage msg);

    }
}
