using Newtonsoft.Json;
using QueueBot.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Chime.IPC.Messages
{
    public class AgentPromptedMessage : IpcMessage
    {

        public enum PromptMessageType
        {
            Unknown = 0,

            Invite = 1,

            Broadcast = 2,

            Hunt = 3
        }

        /// <summary>
        /// CorrelationID is used to match resulting IPC messages from Chime to this message.
        /// 
        /// This ID should be the same on all messages (PromptAccepted, PromptDismissed, PromptLost, PromptExpired)
        /// for each session included in this message.
        /// </summary>
        public Guid CorrelationID { get; set; } = Guid.NewGuid();

        public int QueueId { get; set; }

        /// <summary>
        /// Queue sessions to Agents.
        /// 
        /// Some routing cases (e.g. Huntmode using LongestIdleHuntLogic) may send multiple queue sessions to the same Agent.
        /// </summary>
        public List<PromptAgentSession> Sessions { get; set; }

        public PromptMessageType PromptType
        {
            get
            {
                if (IsInvite)
                    return PromptMessageType.Invite;
                if (IsBroadcast)
                    return PromptMessageType.Broadcast;

                return PromptMessageType.Hunt;
            }
        }

        [JsonIgnore]
        public bool IsBroadcast => Sessions.Any(s => s.AgentId < 0);

        public bool IsHuntRouting => !this.IsBroadcast;

        [JsonIgnore]
        public bool IsInvite => this.Sessions.Count == 1 && this.Sessions.First().IsInvite;

        public bool ForceAccept => this.Sessions.Count == 1 && this.Sessions.First().ForceAccept;


        public AgentPromptedMessage() {}

        public AgentPromptedMessage(PromptAgentEventArgs args)
        {
            this.QueueId  = args.QueueId;
            this.Sessions = args.Sessions;
        }
    }
}
