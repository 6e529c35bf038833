/*
 * Pairs an expert's login name with one hub connection; an expert may have several connections.
 */
using QueueBot.Core;
using QueueBot.Interfaces;

namespace ChimeSH.QueueChatRooms
{
    public class ExpertChatRoomConnection
    {
        public string LoginName { get; set; }

        public string ConnectionId { get; set; }
    }
}
