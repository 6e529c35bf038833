using log4net;
using Newtonsoft.Json;
using QueueBot.Interfaces;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Chime.IPC.Messages
{
    public class TransferChatMessage : IpcMessage
    {
        public string SeekerConversationID { get; set; }

        /// <summary>
        /// Queue id that we have to send the seeker to
        /// </summary>
        public int TargetQueueID { get; set; }

        /// <summary>
        /// The original queue is needed because, in terms of seeker it can send a message out of the box,
        /// so  it needs accessing to queue session data in order to identify
        /// the session and roll it over to the target queue
        /// </summary>
        public int OriginalQueueID { get; set; }

        /// <summary>
        /// This is for the safety as well
        /// </summary>
        public int OriginalSessionID { get; set; }

        public string SessionGuid { get; set; }

        /// <summary>
        /// Question what the seeker initially started the session with.
        /// </summary>
        public string Question { get; set; }



        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        [Obsolete("JSON serialization constructor only", true)]
        public TransferChatMessage() { }  // Needed for JSON serialization.

        public TransferChatMessage(int targetQueueId, ISession fromSession)
        {
            TargetQueueID          = targetQueueId;
            OriginalQueueID        = fromSession.QueueID;
            SeekerConversationID   = fromSession.ChatID.ToString();
            SessionGuid            = fromSession.SessionGuid;
            OriginalSessionID      = fromSession.SessionID;
            Question               = fromSession.Question;

            Log.Debug("Created TransferChatMessager\n" + JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
