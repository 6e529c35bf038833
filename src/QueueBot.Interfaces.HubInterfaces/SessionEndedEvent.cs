/*
 * Payload reporting an ended session's ID and state; the parameterless constructor lets
 * serializers build it before setting properties.
 */
using Chime.Enums;

namespace QueueBot.Interfaces.HubInterfaces
{
    public class SessionEndedEvent
    {
        public SessionEndedEvent(int sessionId, Chime.Enums.SessionState state)
        {
            SessionId = sessionId;
            State = state;
        }

        public SessionEndedEvent() { }

        public int SessionId { get; set; }
        public Chime.Enums.SessionState State { get; set; }
    }
}
