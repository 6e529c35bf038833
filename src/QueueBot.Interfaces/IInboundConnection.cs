/*
 * Contract for a single chat connection: Establish opens it, events report received messages,
 * termination and experts joining or leaving, and both send methods return a success flag.
 */
using System;
using System.Threading.Tasks;
using Chime.Enums;
using DataLayer.Eventing;

namespace QueueBot.Interfaces
{
    public interface IInboundConnection //Basically an IMEndpointReceiver, but rewritten to follow DI principal
    {
        event EventHandler<MessageReceivedEventArgs> MessageReceived;
        event EventHandler<ConnectionTerminatedEventArgs> ConnectionTerminated;
        event EventHandler<ExpertJoinedEventArgs> ExpertJoined;
        event EventHandler<ExpertLeftEventArgs> ExpertLeft;
        string LocalUri { get; }
        Task Establish();
        /// <summary>
        /// skipUsers defaults to null, so callers may leave out the chat IDs to skip.
        /// </summary>
        Task<bool> SendMessage(string msg, ChimeAttachmentData attachments, ChatID[] skipUsers = null);
        Task<bool> SendMessageToAgents(string msg, ChimeAttachmentData attachments);
        /// <summary>
        /// keepAlive defaults to false when omitted.
        /// </summary>
        Task Disconnect(bool keepAlive = false);
        void DropSeeker();
        Task SendStateChange(SessionState currentState, SessionState previousState);
    }
}
