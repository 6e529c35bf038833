/*
 * Base for a chat connection that has arrived but is not yet a session: it validates and holds the
 * queue name, queue id and seeker URI, gathers seeker data key by key, and offers static helpers
 * for session GUIDs and conversation ids. Promote turns it into an inbound connection for a given
 * session, and Abort is left to derived classes.
 */
using DataLayer;
using DataLayer.DTOs;
using log4net;
using QueueBot.Interfaces;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace QueueBot.Base
{
    public abstract class IncomingChatConnectionBase : IIncomingChatConnection
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly Dictionary<string, string> _seekerData;

        /// <summary>
        /// As a non-readonly static, this check can be swapped by derived classes or the assembly,
        /// and every instance shares it; by default it asks IncomingChat.ChatExists.
        /// </summary>
        protected internal static Func<string, bool> GuidNotUnique = IncomingChat.ChatExists;

        public abstract IInboundConnection Promote(ISession session);

        public abstract Task Abort();

        public string ChatSessionGuid { get; protected set; }

        public int QueueId { get; }

        public string QueueName { get; }

        public string SeekerUri { get; }

        public IReadOnlyDictionary<string, string> SeekerData => _seekerData;

        protected IncomingChatConnectionBase(string queueName, string seekerUri, int queueId)
        {
            if (string.IsNullOrEmpty(queueName))
            {
                throw new ArgumentNullException(nameof(queueName));
            }

            if (string.IsNullOrEmpty(seekerUri))
            {
                throw new ArgumentNullException(nameof(seekerUri));
            }

            QueueName = queueName;
            SeekerUri = seekerUri;
            _seekerData = new Dictionary<string, string>();
            QueueId = queueId;
        }

        public void MergeSeekerData(Dictionary<string, string> data)
        {
            foreach (var pair in data)
            {
                try
                {
                    // Later values overwrite earlier ones for the same key; a null key throws
                    // ArgumentNullException, which is logged and skipped so the remaining pairs
                    // still merge.
                    _seekerData[pair.Key] = pair.Value;
                }
                catch (ArgumentNullException)
                {
                    Log.ErrorFormat("Queue {3}({4}), Seeker {0}, session {1} - Null seeker data key: value={2}", SeekerUri, ChatSessionGuid, pair.Value, QueueName, QueueId);
                }
            }

            // A sessionGuid entry from the incoming data wins; otherwise the connection's own GUID
            // is added, but only if one is set.
            if (!_seekerData.ContainsKey("sessionGuid") && !string.IsNullOrEmpty(ChatSessionGuid))
            {
                _seekerData["sessionGuid"] = ChatSessionGuid;
            }
        }

        public static string CheckForUniqueGuid(string sessionGuid)
        {
            // Loops until the check reports the GUID as unused, replacing it with a fresh random
            // GUID on each pass; an input that is already unused is returned unchanged.
            while (GuidNotUnique(sessionGuid))
            {
                //Log because this is an unlikely event
                var oldGuid = sessionGuid;
                sessionGuid = Guid.NewGuid().ToString();
                var message = "Session GUID " + oldGuid + " already used and cannot be reused! Creating new GUID: " + sessionGuid;
                Log.Warn(message);
            }
            return sessionGuid;
        }

        public static string MakeRolloverId(bool isRollover, string conversationId)
        {
            // For example, "abc" becomes "abc_rollover" when isRollover is true, and a false flag
            // returns the id unchanged.
            if (isRollover)
            {
                //Append _rollover suffix
                conversationId += "_rollover";
            }

            return conversationId;
        }
    }
}
