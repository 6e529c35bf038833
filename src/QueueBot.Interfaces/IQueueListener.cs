using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Chime.Enums;
using DataLayer.DTOs.Alert;
using Microsoft.Bot.Connector.Authentication;

namespace QueueBot.Interfaces
{
    /// <summary>
    /// new addition
    /// thats for keeping track of alias state in the IQueue object
    /// </summary>
    public interface IQueueListener
    {
        /// <summary>
        /// Value indicating whether queue listener is running.  This value is false if either the queue or underlying alias dispatch is not running
        /// </summary>
        bool Running { get; }

        event EventHandler<SeekerRequestReceivedEventArgs> SeekerRequestReceived;

        /// <summary>
        /// Invoked whenever the state of a queue experiences a change.
        /// </summary>
        event EventHandler<AliasStateEventArgs> AliasStateChanged;

        Task Start();
        Task Stop();
        Task UpdateAliasDispatchers();
        Task RestartAlias(SipUri uri);
        /// <summary>
        /// AliasCreds returns a mutable List, so callers can change its contents through the
        /// getter.
        /// </summary>
        List<QueueLoginCredentials> AliasCreds { get; }
        IIMQueue Queue { get; }
        IEnumerable<AliasDispatcherHealth> AliasErrors { get; }
        /// <summary>
        /// Synchronous notification keyed by numeric session ID, the same key as
        /// SessionEndedEvent.SessionId.
        /// </summary>
        void OnSessionEnded(int sessionId);

        /// <summary>
        /// botChannel defaults to null, so calls may omit it.
        /// </summary>
        MicrosoftAppCredentials GetBotCredentials(Microsoft.Bot.Schema.ChannelAccount botChannel = null);
    }
}
