/*
 * Keeps one record per conversation ID that says which queue and session the conversation belongs
 * to. Seeker records are created from the first activity seen and start with queue and session -1
 * until those properties are set, while agent records come in with both numbers filled in. Records
 * leave one at a time or all at once for a session, and Print logs the whole map as a table.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Chime.IPC.Messages;
using Chime.Utils.ConsoleTables;
using log4net;
using Microsoft.Bot.Schema;
using QueueBot.Interfaces;

namespace QueueBot.Teams
{
    /// <summary>
    /// Which queue each bot conversation belongs to, so that the web server hands every incoming activity
    /// to the process of the right queue: seeker conversations by their first activity, agent conversations
    /// when a queue reports it opened one.
    /// </summary>
    public class QueueConnectionMap
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly Lazy<QueueConnectionMap> Lazy = new Lazy<QueueConnectionMap>(() => new QueueConnectionMap());
        public static QueueConnectionMap Instance => Lazy.Value;

        /// <summary>
        /// Keyed by conversation ID; the values are shared objects, so setting QueueId or SessionId
        /// on a returned record changes the record the map holds.
        /// </summary>
        private readonly ConcurrentDictionary<ChatID, IncomingSession> _records = new ConcurrentDictionary<ChatID, IncomingSession>();

        public class IncomingSession
        {
            public IncomingSession(Activity activity)
            {
                InitialActivity = activity;
                ChatId = new ChatID(activity.Conversation.Id);
                SenderId = activity.From?.Id;
            }

            public IncomingSession(ChatID chatId, int queueId, int sessionId)
            {
                ChatId = chatId;
                QueueId = queueId;
                SessionId = sessionId;
            }

            public ChatID ChatId { get; }

            public string SenderId { get; }

            public Activity InitialActivity { get; }

            public int QueueId { get; set; } = -1;

            public int SessionId { get; set; } = -1;
        }

        /// <summary>
        /// The record of the activity's conversation; a new one (QueueId -1) if the conversation is not known yet.
        /// </summary>
        public IncomingSession GetRecord(Activity activity)
        {
            // GetOrAdd keeps the first activity of a conversation: later activities get the
            // existing record and do not replace InitialActivity or SenderId.
            return _records.GetOrAdd(new ChatID(activity.Conversation.Id), id => new IncomingSession(activity));
        }

        public IncomingSession GetRecord(string conversationId)
        {
            return _records.TryGetValue(new ChatID(conversationId), out var record) ? record : null;
        }

        public IncomingSession GetRecordBySender(string senderId)
        {
            // A linear scan over all records; with several matches, which one is returned depends
            // on dictionary order. A null senderId matches records without a sender, such as agent
            // records.
            return _records.Values.FirstOrDefault(r => string.Equals(r.SenderId, senderId, StringComparison.OrdinalIgnoreCase));
        }

        public void AddAgentConversation(AgentChannelStartedMessage message)
        {
            // The indexer overwrites any record already kept for the chat, including a seeker
            // record.
            _records[new ChatID(message.ChatId)] = new IncomingSession(new ChatID(message.ChatId), message.QueueId, message.ChimeSessionId);
            Log.Debug($"Agent {message.AgentUpn} conversation {message.ChatId} ({message.Type}) belongs to queue {message.QueueId}, session {message.ChimeSessionId}");
        }

        public void Remove(ChatID chatId)
        {
            _records.TryRemove(chatId, out _);
        }

        public void RemoveAllForSession(int sessionId)
        {
            // The matching records are copied to a list first, so the removals do not run inside
            // the enumeration of Values.
            foreach (var record in _records.Values.Where(r => r.SessionId == sessionId).ToList())
            {
                _records.TryRemove(record.ChatId, out _);
            }
        }

        public void Print()
        {
            var table = new ConsoleTable("Chat ID", "Sender", "Queue", "Session");
            foreach (var record in _records.Values)
            {
                table.AddRow(record.ChatId, record.SenderId, record.QueueId, record.SessionId);
            }

            Log.Info($"Dumping {nameof(QueueConnectionMap)} contents\r\n{table.ToMinimalString()}");
        }
    }
}
