using System;
using System.Threading.Tasks;
using DataLayer;
using Newtonsoft.Json;
using QueueBot.Interfaces;
using QueueBot.Base;
using Chime.Enums;
using System.Reflection;
using log4net;

namespace QueueBot.Teams
{
    public class IncomingTeamsChatConnection : IncomingChatConnectionBase
    {
        public BotChatSession Session { get; }

        public IncomingTeamsChatConnection(BotChatSession session, string queueName, int queueID, string seekerUri) 
            : base(queueName, seekerUri, queueID)
        {
            Session = session;
            ChatSessionGuid = CheckForUniqueGuid(session.ChatId.ToString());
        }

        public void SetSessionGuid(string guid)
        {
            if (GuidNotUnique(guid))
                throw new SessionAlreadyHandledException("SessionGuid already in use: " + guid);

            ChatSessionGuid = guid;
        }

        public override IInboundConnection Promote(ISession session)
        {
            return new TeamsInboundConnection(this, session);
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override async Task Abort()
        {
            try
            { 
                await Session.OnChatEnded(BotChatSessionEndedReason.IncomingChatError);
            }
            catch (Exception e)
            {
                // Yes, we really do need to catch even the super exceptions,
                // because when client side simulation happens, ChatEnded must succeed
                // or else client pop-outs think the chat is still active, but really ended,
                // locking out any further chats from being succesful
                Log.Error("Exception in " + e.TargetSite.Name + ": " + e.Message, e);
            }
        }
    }
}
