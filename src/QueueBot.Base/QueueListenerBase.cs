using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Chime.Enums;
using DataLayer;
using DataLayer.DTOs.Alert;
using DataLayer.DTOs.Queue;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using QueueBot.Interfaces;
using QueueBot.Teams;

namespace QueueBot.Base
{
    /// <summary>
    /// Receives a queue's incoming chats through its dispatcher bot and alias bots, and hands them to the queue.
    /// </summary>
    public abstract class QueueListenerBase : IQueueListener
    {
        /// <summary>
        /// Queue and credentials are required; a null alias list becomes empty, so AliasCreds is
        /// never null.
        /// </summary>
        protected QueueListenerBase(IIMQueue queue, QueueLoginCredentials creds, List<QueueLoginCredentials> aliases)
        {
            Queue = queue ?? throw new ArgumentNullException(nameof(queue));
            Creds = creds ?? throw new ArgumentNullException(nameof(creds));
            AliasCreds = aliases ?? new List<QueueLoginCredentials>();
        }

        public abstract bool Running { get; }

        public event EventHandler<SeekerRequestReceivedEventArgs> SeekerRequestReceived;

        public event EventHandler<AliasStateEventArgs> AliasStateChanged;

        public IIMQueue Queue { get; }

        /// <summary>
        /// The queue's dispatcher bot.
        /// </summary>
        protected QueueLoginCredentials Creds { get; }

        public List<QueueLoginCredentials> AliasCreds { get; private set; }

        protected IExpertList ExpertList => Queue.ExpertList;

        public abstract IEnumerable<AliasDispatcherHealth> AliasErrors { get; }

        public abstract Task Start();

        public abstract Task Stop();

        public abstract Task RestartAlias(SipUri uri);

        public abstract void OnSessionEnded(int sessionId);

        public abstract MicrosoftAppCredentials GetBotCredentials(ChannelAccount botChannel = null);

        /// <summary>
        /// Reloads the queue's alias bots from the database.
        /// </summary>
        public virtual Task UpdateAliasDispatchers()
        {
            // Replaces the whole list rather than merging it; a null result becomes an empty list.
            AliasCreds = AlertData.Instance.GetAliasesFor(Queue.ID) ?? new List<QueueLoginCredentials>();
            return Task.CompletedTask;
        }

        protected void OnAliasStateChanged(AliasStateEventArgs args)
        {
            // Handlers run synchronously before this returns.
            AliasStateChanged?.Invoke(this, args);
        }

        protected void OnSeekerRequestReceived(IIncomingChatConnection connection)
        {
            SeekerRequestReceived?.Invoke(this, new SeekerRequestReceivedEventArgs { Connection = connection });
        }

        /// <summary>
        /// Adds the seeker data the web client sent ahead of the chat (kept by conversation or sender ID).
        /// </summary>
        public static Dictionary<string, string> AddWebClientSeekerData(string id, Dictionary<string, string> seekerData)
        {
            // Queued web client values overwrite matching keys. The dictionary passed in is
            // changed and returned.
            if (SeekerDataQueue.TryGetSeekerData(id, out var queued))
            {
                foreach (var pair in queued)
                {
                    seekerData[pair.Key] = pair.Value;
                }
            }

            return seekerData;
        }

        /// <summary>
        /// The message for an agent of this queue who writes to it as a seeker.
        /// </summary>
        protected TextResourceValue GenerateExpertQueueMessage(string seekerUri)
        {
            // The anonymous object supplies QueueName and SeekerUri to the template.
            return Queue.QueueTextResourceTemplater.GenerateTextResource(TextResourceTypes.ExpertQueueMessage, new { QueueName = Queue.QueueName, SeekerUri = seekerUri });
        }
    }
}
