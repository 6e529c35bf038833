using QueueBot.Interfaces;
using System;

namespace Chime.IPC.Commands
{
    public class PickChatCommand : IpcCommand
    {
        public string SessionGuid { get; set; }

        public int ExpertId { get; set; }

        public Guid OperationID { get; set; }

        public bool IsWeb { get; set; } = true;

        public bool IsDecline { get; set; }

        public PickChatArguments Convert()
        {
            return new PickChatArguments
            {
                SessionGuid = this.SessionGuid,
                ExpertId = this.ExpertId,
                OperationID = this.OperationID,
                IsWeb = this.IsWeb,
                IsDecline = this.IsDecline
            };
        }
    }
}
