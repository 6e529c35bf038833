using Chime.Enums;
using QueueBot.Interfaces;
using System;

namespace Chime.IPC.Messages
{
    public class PickChatResult : IpcMessage
    {
        public string SessionGuid { get; set; }

        public int SessionID { get; set; }

        public int ExpertId { get; set; }

        public Guid OperationID { get; set; }

        public PickChatResultCode Result { get; set; }

        public PickChatResult() { }

        public PickChatResult(ISession session, IExpert expert, PickChatResultCode resultCode, Guid opId)
        {
            this.SessionGuid = session.SessionGuid;
            this.SessionID = session.SessionID;
            this.ExpertId = expert.ID;
            this.OperationID = opId;
            this.Result = resultCode;
        }

        public PickChatResult(ISession session, int expertID, PickChatResultCode resultCode, Guid opId)
        {
            this.SessionGuid = session.SessionGuid;
            this.SessionID = session.SessionID;
            this.ExpertId = expertID;
            this.OperationID = opId;
            this.Result = resultCode;
        }
    }
}
