/*
 * Keeps one process-wide registry of the bot chat sessions currently in progress, keyed by chat
 * ID. Sessions enter through TryAdd and leave through Remove, either one at a time or in bulk by
 * Chime session and agent. The dictionary is concurrent, so callers on different threads share it
 * without extra locking. AlreadyTrackedChatException reads this same singleton to attach the
 * session that already holds a chat ID.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Chime.Utils;
using Chime.Utils.ConsoleTables;
using log4net;
using QueueBot.Interfaces;

namespace QueueBot.Teams
{
	public class BotSessionCache
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Lazy&lt;T&gt; with the default mode builds the instance once, even when several threads
		/// ask for it at the same time.
		/// </summary>
		private static readonly Lazy<BotSessionCache> Lazy = new Lazy<BotSessionCache>(() => new BotSessionCache());
		public static BotSessionCache Instance => Lazy.Value;

		/// <summary>
		/// Holds at most one session per chat ID, so a second TryAdd for the same ID fails instead
		/// of replacing the first.
		/// </summary>
		private readonly ConcurrentDictionary<ChatID, BotChatSession> _activeSessions;

		private BotSessionCache()
		{
			_activeSessions = new ConcurrentDictionary<ChatID, BotChatSession>();
		}

		/// <summary>
		/// Logs a warning rather than throwing when the chat ID is not tracked, so a repeated or
		/// late removal does nothing else.
		/// </summary>
		internal void Remove(ChatID chatId, BotChatSessionEndedReason reason)
		{
			if (_activeSessions.TryRemove(chatId, out var session))
			{
				Log.Debug($"Remove() - Session {session.ChimeSessionId} - " +
				          $"Removing tracked session {chatId} for reason={reason} between {string.Join(", ", session.Participants.Select(u => u.Name))}");
				return;
			}

			Log.Warn($"Remove() - Unable to find tracked session {chatId}");
		}

		public void RemoveAllAgentsForSession(int sessionID)
		{
			// Only agent sessions whose IsAgent flag is set count here. Removing entries while
			// enumerating is allowed because ConcurrentDictionary enumeration tolerates concurrent
			// changes.
			var agents = _activeSessions.Where(s => s.Value is AgentBotSession session && session.ChimeSessionId == sessionID && session.IsAgent);
			foreach (var session in agents)
			{
				Remove(session.Key, BotChatSessionEndedReason.AgentRemoved);
			}
		}

		/// <summary>
		/// Returns false when the chat ID is already present. The existing session stays in place.
		/// </summary>
		internal bool TryAdd(BotChatSession botChatSession)
		{
			var added = _activeSessions.TryAdd(botChatSession.ChatId, botChatSession);

			if (added)
			{
				Log.Info($"Adding tracked session {botChatSession.ChatId} between {string.Join(", ", botChatSession.Participants.Select(u => u.Name))}");
				return added;
			}

			Log.Warn($"Could not add session {botChatSession.ChatId} between {string.Join(", ", botChatSession.Participants.Select(u => u.Name))}");

			// This is checked again after the failed add because another thread may have removed
			// the key in between. The extra warning appears only if the key is still there.
			if (_activeSessions.ContainsKey(botChatSession.ChatId))
			{
				Log.Warn($"Chat session {botChatSession.ChatId} is already being tracked");
			}

			return added;
		}

		public bool TryGet(ChatID chatId, out BotChatSession session)
		{
			return _activeSessions.TryGetValue(chatId, out session);
		}

		public bool IsTracking(ChatID convoId)
		{
			return _activeSessions.ContainsKey(convoId);
		}

		public void PrintAll()
		{
			var table = new ConsoleTable("Chat ID", "Session ID", "Username", "User ID", "Type", "Dispatcher Bot ID", "Created", "Last Activity");
			foreach (var kv in _activeSessions)
			{
				var type = kv.Value is AgentBotSession ? "Agent" : "Guest";
				// Sessions that are not AgentBotSession instances are labelled "Guest". Missing
				// timestamps print as empty cells.
				table.AddRow(kv.Key, kv.Value.ChimeSessionId, kv.Value.Sender.Name, kv.Value.Sender.ID, type, kv.Value.BotCredentials.MicrosoftAppId, kv.Value.FirstActivity().Timestamp?.ToString("O"), kv.Value.MostRecentActivity().Timestamp?.ToString("O"));
			}

			Log.Info($"Dumping {nameof(BotSessionCache)} contents\r\n{table.ToMinimalString()}");
		}

		public void RemoveAllForAgentAndSession(int sessionID, int agentID)
		{
			// This differs from RemoveAllAgentsForSession. It matches on the agent ID as well as
			// the session ID and does not check IsAgent.
			var allForThisSessionAndAgent = _activeSessions.Values.Where(s => s is AgentBotSession session && session.AgentId == agentID && sessionID == session.ChimeSessionId);
			foreach (var session in allForThisSessionAndAgent)
			{
				Remove(session.ChatId, BotChatSessionEndedReason.AgentRemoved);
			}
		}
	}

	/// <summary>
	/// Carries the chat ID and, if one can be found, the session already tracked under it.
	/// </summary>
	public class AlreadyTrackedChatException : Exception
	{
		public BotChatSession TrackedSession { get; set; }
		public ChatID ChatID { get; set; }

		/// <summary>
		/// Passing true to Obsolete makes any call to this constructor in code a compile error. It
		/// stays available to serializers through reflection.
		/// </summary>
		[Obsolete("Don't use this, just for serialization", true)]
		public AlreadyTrackedChatException()
		{
		}

		public AlreadyTrackedChatException(ChatID chatId)
		{
			ChatID = chatId;
			// Looks the session up when the exception is built. If it was already removed,
			// TrackedSession stays null.
			if (BotSessionCache.Instance.TryGet(chatId, out var session))
			{
				TrackedSession = session;
			}
		}
	}
}
