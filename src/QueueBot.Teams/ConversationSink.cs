/*
 * Buffers inbound activities in memory per Chime session ID and announces each one through the
 * ActivityEnqueued event. It also evicts buffers for idle sessions. Enqueue fills each session's
 * list, GetActivitiesForSessionId returns sorted copies of it, and a five-minute timer drops lists
 * for sessions that are not connected and have been quiet for over two hours. Each list is shared
 * across threads and guarded by locking on the list itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Chime.Utils;
using log4net;
using Microsoft.Bot.Schema;
using Microsoft.Bot.Schema.Teams;
using QueueBot.Interfaces;

namespace QueueBot.Teams
{
	public class ConversationSink
	{
		/// <summary>
		/// Holds a 120-minute TimeSpan. The timer compares the newest stored activity of each
		/// disconnected session against it.
		/// </summary>
		private static readonly TimeSpan ActivityInactivityLimitMinutes = TimeSpan.FromMinutes(120);
		private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
		private static readonly Lazy<ConversationSink> Lazy = new Lazy<ConversationSink>(() => new ConversationSink());
		public static ConversationSink Instance => Lazy.Value;
		public ISessionCache ActiveSessionCache { get; set; }

		/// <summary>
		/// Incremented with Interlocked to invent IDs for activities that arrive without one.
		/// </summary>
		private int _activityCounter;
		/// <summary>
		/// Every read or write of a list must lock on that list, because List&lt;T&gt; is not
		/// thread-safe.
		/// </summary>
		private readonly ConcurrentDictionary<int, List<Activity>> _activitiesBySessionId;
		private readonly System.Timers.Timer _cleanoutTimer;


		private ConversationSink()
		{
			_activitiesBySessionId = new ConcurrentDictionary<int, List<Activity>>();
			// Fires every 300,000 ms. System.Timers.Timer raises Elapsed on thread-pool threads.
			_cleanoutTimer = new System.Timers.Timer(TimeSpan.FromMinutes(5).TotalMilliseconds);
			_cleanoutTimer.Elapsed += CleanoutTimerOnElapsed;
			_cleanoutTimer.Start();
		}


		private void CleanoutTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			try
			{
				// With no cache assigned, no session counts as connected, so every buffered
				// session is judged by age alone.
				var sessions = ActiveSessionCache?.ConnectedSessionIds ?? new List<int>();
				var staleSessions = new List<int>();
				var sb = new StringBuilder();
				// For example, at 14:00 UTC the cutoff is 12:00, so a disconnected session last
				// active at 11:30 is cleared.
				var staleTime = DateTime.UtcNow - ActivityInactivityLimitMinutes;
				// Iterates over a snapshot, so entries added or cleared meanwhile do not disturb
				// the loop.
				foreach (var kv in _activitiesBySessionId.ToList())
				{
					if (sessions.Contains(kv.Key))
					{
						sb.AppendLine($"Session {kv.Key}, still active");
						continue;
					}

					DateTimeOffset? last;
					lock (kv.Value)
					{
						// Takes the last activity added, not the one with the latest timestamp.
						last = kv.Value.LastOrDefault()?.Timestamp;
					}
					// If the list is empty or the timestamp is null, the lifted comparison is
					// false and the session is kept.
					if (last?.UtcDateTime < staleTime)
					{
						sb.AppendLine($"Session {kv.Key}, last activity: {last}");
						staleSessions.Add(kv.Key);
					}
				}

				Log.Warn($"Clearing inactive chat session activities\r\n{sb}");
				foreach (var staleSession in staleSessions)
				{
					ClearActivitiesForSessionId(staleSession);
				}
			}
			catch (Exception ex)
			{
				Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
			}
		}

		public event EventHandler<Activity> ActivityEnqueued;

		public void Enqueue(Activity activity)
		{
			try
			{
				// Generated IDs are just increasing counter values such as "1" and "2", shared
				// across all sessions.
				if (string.IsNullOrEmpty(activity.Id))
				{
					// https://github.com/microsoft/botframework-sdk/issues/5204
					// Chime device/emulator is not assigning an ID for inbound messages, so make one up here
					var counter = Interlocked.Increment(ref _activityCounter);
					activity.Id = counter.ToString();
				}

				// Stamping missing timestamps lets the ordering in GetActivitiesForSessionId and
				// the staleness check work.
				if (!activity.Timestamp.HasValue)
				{
					activity.Timestamp = DateTimeOffset.UtcNow;
				}

				var cd = ChimeContextData.FromChannelData(activity);
				if (cd != null)
				{
					var sessionId = cd.SessionID;
					// Activities without context data or with session 0 are dropped silently and
					// raise no event.
					if (sessionId != 0)
					{
						var sessionActivities = _activitiesBySessionId.GetOrAdd(sessionId, _ => new List<Activity>());
						lock (sessionActivities)
						{
							sessionActivities.Add(activity);
						}
						Log.Debug($"{nameof(Enqueue)}() - Enqueuing message activity for Session {sessionId}");

						// Fire and forget
						Task.Run(() => { ActivityEnqueued?.Invoke(this, activity); });
					}
				}
			}
			catch (Exception e)
			{
				Log.Error($"Exception in Enqueue", e);
			}
		}

		public List<Activity> GetActivitiesForSessionId(int sessionId, string sipUri = null)
		{
			if (!_activitiesBySessionId.TryGetValue(sessionId, out var activities))
			{
				return new List<Activity>();
			}

			lock (activities)
			{
				// Copies under the lock so the sorting and filtering below work on a stable list.
				activities = activities.ToList();
			}
			// Without a sipUri, all of the session's activities are returned, oldest first. With
			// one, only activities whose RecipientSip matches it, ignoring case, are returned.
			return sipUri == null
				       ? activities.OrderBy(a => a.Timestamp).ToList()
						// Only return this sessions activities that are meant for me, the recipient. Ignore everything else.
						: activities.Where(s =>string.Equals(s.GetChannelData<ChimeContextData>().RecipientSip, sipUri, StringComparison.OrdinalIgnoreCase))
							        .OrderBy(a => a.Timestamp).ToList();
		}

		public void ClearActivitiesForSessionId(int sessionId)
		{
			Log.Debug($"{nameof(ClearActivitiesForSessionId)}() - Clearing message activities from {nameof(ConversationSink)} for Session {sessionId}");
			// Removes the whole list. A later Enqueue for the same session starts a new, empty
			// one.
			_activitiesBySessionId.TryRemove(sessionId, out _);
		}
	}
}
