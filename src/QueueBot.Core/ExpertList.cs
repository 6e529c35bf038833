/*
 * Tracks which experts belong to one queue, using overlapping sets of pool-supplied expert
 * objects: all members, disabled, no-chat, managers, reviewers, and a map from priority level to
 * experts. Initialize fills these sets from a queue record and caps membership at Info.MaxExperts.
 * UpdateExpertList later re-reads the queue definition from EngineData and compares URIs to add,
 * remove or refresh experts, raising ExpertAdded or ExpertRemoved along the way. The query
 * properties answer availability and capacity questions by subtracting the disabled and no-chat
 * sets from the member set, so an expert can be a member without being routable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Chime.Utils;
using Chime.Utils.ConsoleTables;
using DataLayer;
using DataLayer.DTOs;
using log4net;
using QueueBot.Interfaces;

namespace QueueBot.Core
{
	public class ExpertList : IExpertList
	{
		/// <summary>
		/// Keys are priority levels and values are the experts at that level.
		/// SortExpertsByPriorityLevels orders the keys ascending, and UpdateExpertInQueue moves an
		/// expert between levels instead of copying it.
		/// </summary>
		private readonly Dictionary<int, HashSet<IExpert>> _priorityLevelExperts = new Dictionary<int, HashSet<IExpert>>();
		/// <summary>
		/// Experts who cannot receive chats stay in _experts and ExpertCount, but the availability
		/// and capacity properties leave them out.
		/// </summary>
		private readonly HashSet<IExpert> _noChatExperts;
		private readonly HashSet<IExpert> _experts;
		/// <summary>
		/// Disabled experts still count toward ExpertCount and the MaxExperts cap. Only the
		/// routing-related properties exclude them.
		/// </summary>
		private readonly HashSet<IExpert> _disabledExperts;
		private readonly IExpertPool _expertPool;
		private readonly HashSet<IExpert> _managers = new HashSet<IExpert>();
		private readonly HashSet<IExpert> _reviewers = new HashSet<IExpert>();
		public IEnumerable<IExpert> DisabledExperts => _disabledExperts;
		private QueueInfo Info { get; }
		public IQueueListener QueueListener { get; }

		public ExpertList(
			QueueInfo queueInfo, 
			IQueueListener queueListener, 
			IExpertPool pool = null)
		{
			Info = queueInfo ?? throw new ArgumentNullException(nameof(queueInfo));
			QueueListener = queueListener ?? throw new ArgumentNullException(nameof(queueListener));
			_experts = new HashSet<IExpert>();
			_disabledExperts = new HashSet<IExpert>();
			_noChatExperts = new HashSet<IExpert>();
			// When no pool is passed in, the shared ExpertPool.Instance is used, so expert objects
			// are the same instances other code holds.
			_expertPool = pool ?? ExpertPool.Instance;
		}

		public void Initialize(IEnumerable<QueueRecord.QueueRecordExpert> queueExperts)
		{
			var logMsg = new StringBuilder($"\nInitializing ExpertList for Queue {Info.QueueName}\n");
			// Only _experts and the priority map are cleared here; the disabled, no-chat, manager
			// and reviewer sets keep whatever earlier calls put in them.
			_experts.Clear();
			_priorityLevelExperts.Clear();
			
			foreach (var expert in queueExperts)
			{
				logMsg.AppendLine($"\tExpert {expert.Name}");
				var e = _expertPool.Get(expert.Uri);
				// A record whose URI is not in the pool is skipped, and only its name appears in
				// the log.
				if (e == null)
				{
					continue;
				}
				// The disabled flag is recorded before the cap check, so an expert beyond the cap
				// can be in _disabledExperts without being in _experts.
				if (expert.IsDisabled)
				{
					_disabledExperts.Add(e);
				}

				// Disabled experts also use up slots. With MaxExperts 3, a fourth record is only
				// logged, and it gets no priority level, though it can still enter the no-chat,
				// manager or reviewer sets below.
				if (ExpertCount < Info.MaxExperts)
				{
					_experts.Add(e);
					AddExpertAtPriorityLevel(expert.Priority, e);
				}
				else
				{
					logMsg.AppendFormat("Cannot activate expert {0} for queue {1}.  Queue is only licensed for {2} experts", e.Uri, Info.QueueName, Info.MaxExperts);
				}

				if (expert.NoChat)
					_noChatExperts.Add(e);
				if (expert.Role == AgentRole.Manager)
					_managers.Add(e);
				else if (expert.Role == AgentRole.Reviewer)
					_reviewers.Add(e);
			}
			Log.Debug(logMsg.ToString());
		}

		/// <summary>
		/// Diffs URIs with ordinal, case-sensitive Except and Intersect, unlike the
		/// case-insensitive lookups elsewhere. Example: current {a,b} and new {b,c} adds c, removes
		/// a, and refreshes b.
		/// </summary>
		public void UpdateExpertList()
		{
			try
			{
				var queueRecord = EngineData.Instance.GetQueueDefinition(Info.ID);
				var newExpertUris = queueRecord.QueueExperts.Select(qe => qe.Uri).ToList();
				// ToList snapshots the current URIs, so experts added in the first loop do not
				// change the lazily evaluated deleted set.
				var currentExpertUris = _experts.Select(e => e.Uri).ToList();
				var deletedExpertUris = currentExpertUris.Except(newExpertUris);
				var addedExpertUris = newExpertUris.Except(currentExpertUris);
				var updatedExpertUris = currentExpertUris.Intersect(newExpertUris).ToList();
				foreach (var expertUri in addedExpertUris)
				{
					AddExpertToQueue(expertUri);
				}
				foreach (var expertUri in deletedExpertUris)
				{
					RemoveExpertFromQueue(expertUri);
				}
				foreach (var expertUri in updatedExpertUris)
				{
					UpdateExpertInQueue(expertUri);
				}
				// Disabled flags are reapplied from every record after membership changes, so
				// re-enabling in the database clears a local DisableExpert.
				foreach (var expert in queueRecord.QueueExperts)
				{
					var e = _expertPool.Get(expert.Uri);
					if (e == null)
						continue;
					if (expert.IsDisabled)
						_disabledExperts.Add(e);
					else
						_disabledExperts.Remove(e);
				}
			}
			catch (ArgumentException ex)
			{
				// Only ArgumentException is caught and treated as a missing queue; other
				// exceptions reach the caller.
				Log.Error($"Cannot update ExpertList for Queue {Info.QueueName} ({ Info.ID }): No queue with QueueID { Info.ID } found in database");
				Log.Error("Exception in " + ex.TargetSite.Name, ex);
			}
		}

		public event EventHandler<IExpert> ExpertAdded;

		protected virtual void OnExpertAdded(IExpert e)
		{
			ExpertAdded?.Invoke(this, e);
		}

		public event EventHandler<IExpert> ExpertRemoved;

		protected virtual void OnExpertRemoved(IExpert e)
		{
			ExpertRemoved?.Invoke(this, e);
		}

		public int ExpertCount => _experts.Count;
		public List<string> ExpertUris => _experts.Select(e => e.Uri).ToList();
		public IEnumerable<string> ExpertLoginNames => _experts.Select(e => e.LoginName).ToList();
		/// <summary>
		/// All returns true on an empty set, so this is always the negation of AnyExpertsAvailable,
		/// including when no routable experts exist.
		/// </summary>
		public bool NoExpertsAvailable => _experts.Except(_disabledExperts).Except(_noChatExperts).All(ex => !ex.Available);
		public bool AnyExpertsAvailable => _experts.Except(_disabledExperts).Except(_noChatExperts).Any(ex => ex.Available);
		public int AvailableExpertCount => _experts.Except(_disabledExperts).Except(_noChatExperts).Count(ex => ex.Available);
		/// <summary>
		/// Counts every member with at least one seeker, including disabled and no-chat experts.
		/// </summary>
		public int ConnectedExpertCount => _experts.Count(e => e.CurrentSeekerCount > 0);
		public IEnumerable<IExpert> AvailableExperts => _experts.Except(_disabledExperts).Except(_noChatExperts).Where(e => e.Available);
		/// <summary>
		/// Includes disabled and no-chat members that are unavailable.
		/// </summary>
		public IEnumerable<IExpert> OfflineExperts => _experts.Where(e => !e.Available);
		public IEnumerable<IExpert> ExpertsNotFullyUtilized => _experts.Except(_disabledExperts).Except(_noChatExperts).Where(e => e.CurrentSeekerCount < e.MaxConcurrentChats);
		/// <summary>
		/// True when no available expert is under the daily limit, because All holds on an empty
		/// sequence.
		/// </summary>
		public bool AllExpertsAtMaxConcurrent => ExpertsNotMaxedForDay.Where(e => e.Available).All(e => e.CurrentSeekerCount >= e.MaxConcurrentChats);
		/// <summary>
		/// A MaxChatsDay of zero or less means no daily limit. Example: ChatsToday 5 with
		/// MaxChatsDay 0 is kept, and ChatsToday 5 with MaxChatsDay 5 is dropped.
		/// </summary>
		public IEnumerable<IExpert> ExpertsNotMaxedForDay => _experts.Except(_disabledExperts).Except(_noChatExperts).Where(e => e.ChatsToday < e.MaxChatsDay || !(e.MaxChatsDay > 0));
		/// <summary>
		/// Experts with no daily limit never count as maxed; with no available experts this is
		/// true.
		/// </summary>
		public bool AllExpertsMaxedForDay => AvailableExperts.All(e => e.ChatsToday >= e.MaxChatsDay && e.MaxChatsDay > 0); 

		public IReadOnlyList<IExpert> AllExperts => _experts.ToList();

		/// <summary>
		/// Returns the first case-insensitive URI match among members, or null.
		/// </summary>
		public IExpert this[string expertUri] => _experts.FirstOrDefault(ex => string.Equals(ex.Uri, expertUri, StringComparison.InvariantCultureIgnoreCase));

		public IExpert this[int expertID] => _experts.FirstOrDefault(ex => ex.ID == expertID);

		public IExpert GetByLoginName(string expertName) => 
			_experts.FirstOrDefault(ex => string.Equals(ex.LoginName, expertName, StringComparison.InvariantCultureIgnoreCase));

		public bool Contains(string uri)
		{
			return _experts.Any(ex => string.Equals(ex.Uri, uri, StringComparison.InvariantCultureIgnoreCase));
		}

		public bool IsActiveExpertInQueue(string uri)
		{
			return Contains(uri) && !IsDisabled(uri);
		}

		private bool Contains(int expertId)
		{
			return _experts.Any(ex => ex.ID == expertId);
		}

		/// <summary>
		/// Returns one row per existing priority key in ascending order, each row restricted to
		/// expertsToInclude and stripped of disabled experts. Rows may be empty. Example: keys
		/// {5,1} give row 0 for level 1 and row 1 for level 5.
		/// </summary>
		public IExpert[][] SortExpertsByPriorityLevels(HashSet<IExpert> expertsToInclude)
		{
			var priorityLevels = _priorityLevelExperts.Keys.ToList();
			priorityLevels.Sort();
			var sortedExperts = new IExpert[priorityLevels.Count][];
			for (var i = 0; i < sortedExperts.Length; i++)
			{
				sortedExperts[i] = _priorityLevelExperts[priorityLevels[i]].Intersect(expertsToInclude).Except(_disabledExperts).ToArray();
			}
			return sortedExperts;
		}

		private void AddExpertAtPriorityLevel(int priority, IExpert expert)
		{
			if (expert == null)
				throw new ArgumentNullException(nameof(expert));
			if (!_priorityLevelExperts.ContainsKey(priority))
				_priorityLevelExperts[priority] = new HashSet<IExpert>();
			_priorityLevelExperts[priority].Add(expert);
		}

		/// <summary>
		/// Refreshes no-chat status, manager or reviewer role, and priority level for an expert
		/// that stays in the queue. Each stage logs its own failure and continues, except the early
		/// return when the priority is unchanged.
		/// </summary>
		private void UpdateExpertInQueue(string expertUri)
		{
			try
			{
				var expert = _expertPool.Get(expertUri);
				// This null check guards only the following if/else statement.
				if(expert != null)
				if (EngineData.Instance.CantReceiveChats(expertUri, Info.ID))
					_noChatExperts.Add(expert);
				else
					_noChatExperts.RemoveWhere(e => string.Equals(e.Uri, expertUri, StringComparison.InvariantCultureIgnoreCase));

				if (expert != null)
				{
					var memberships = ExpertData.Instance.GetExpertMembershipsLoginName(expert.LoginName);
					// Both roles are dropped first so a demotion or promotion since the last
					// refresh is reflected; manager wins if both memberships list the queue.
					_reviewers.Remove(expert);
					_managers.Remove(expert);
					if (memberships.ManagerOfQueues.Contains(Info.ID))
						_managers.Add(expert);
					else if (memberships.ReadonlyManagerOfQueues.Contains(Info.ID))
						_reviewers.Add(expert);
				}

				var newPriority = EngineData.Instance.GetPriorityForExpertInQueue(expertUri, Info.ID);
				try
				{
					if (_priorityLevelExperts.ContainsKey(newPriority) &&
						_priorityLevelExperts[newPriority].Any(e => e.Uri == expertUri))
						// The priority is unchanged
						return;
				}
				catch (Exception ex)
				{
					Log.Error("Exception in " + ex.TargetSite.Name, ex);
				}
				try
				{
					if (!_priorityLevelExperts.ContainsKey(newPriority))
					{
						Log.Debug($"Priority level does not exist, adding new priority level {newPriority}");
						_priorityLevelExperts[newPriority] = new HashSet<IExpert>();
					}
				}
				catch (Exception ex)
				{
					Log.Error("Exception in " + ex.TargetSite.Name, ex);
				}
				// First throws when the expert sits in no level, for example one kept out by the
				// cap in Initialize. The outer catch logs it and the move is skipped.
				var priorityLevel = _priorityLevelExperts.First(pl => pl.Value.Any(e => e.Uri == expertUri));
				try
				{
					Log.Debug($"Moving expert {expertUri} from priority level {priorityLevel.Key} to priority level {newPriority}");
					priorityLevel.Value.RemoveWhere(e => e.Uri == expertUri);
					// The instance added is the one held in _experts, found by exact URI match.
					_priorityLevelExperts[newPriority].Add(_experts.First(e => e.Uri == expertUri));
				}
				catch (Exception ex)
				{
					Log.Error("Exception in " + ex.TargetSite.Name, ex);
				}
			}
			catch (Exception ex)
			{
				Log.Error("Exception in " + ex.TargetSite.Name, ex);
			}
		}

		private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private void RemoveExpertFromQueue(string delExpertUri)
		{
			Log.Debug($"Removing expert {delExpertUri} from expert list for queue {Info.QueueName}");
			// The lookup may return null. The removals below then do nothing and ExpertRemoved is
			// still raised with null; the no-chat set is not touched.
			var expert = this[delExpertUri];
			_experts.Remove(expert);
			_disabledExperts.Remove(expert);
			_reviewers.Remove(expert);
			_managers.Remove(expert);
			OnExpertRemoved(expert);
			
			foreach (var priorityLevel in _priorityLevelExperts)
			{
				if (priorityLevel.Value.Any(e => string.Equals(e.Uri, delExpertUri, StringComparison.InvariantCultureIgnoreCase)))
				{
					Log.Debug($"Removing expert {delExpertUri} from priority level {priorityLevel.Key} for queue {Info.QueueName}");
					priorityLevel.Value.RemoveWhere(
						e => string.Equals(e.Uri, delExpertUri, StringComparison.InvariantCultureIgnoreCase));
				}
			}
			try
			{
				// Records an unavailable event for the agent in this queue, and a failure here is
				// only logged.
				if (expert != null)
					SessionLoggingData.Instance.LogAvailabilityEventForAgentInQueue(expert.ID, Info.ID, false);
			}
			catch (Exception ex)
			{
				Log.Error("Exception in " + ex.TargetSite.Name, ex);
			}
		}

		/// <summary>
		/// Adds without the MaxExperts cap that Initialize applies.
		/// </summary>
		private void AddExpertToQueue(string newExpertUri)
		{
			try
			{
				var expert = _expertPool.Get(newExpertUri);
				// A missing pool entry logs every URI the pool holds to aid diagnosis, then adds
				// nothing.
				if (expert == null)
				{
					var stringBuilder = new StringBuilder($"\nNo expert found with uri: { newExpertUri }\n");
					stringBuilder.AppendLine("Experts in ExpertPool:");
					foreach (var uri in _expertPool.GetExpertUris())
					{
						stringBuilder.AppendFormat("\t{0}\n", uri);
					}
					Log.Error(stringBuilder.ToString());
					return;
				}
				Log.Debug($"Adding expert {expert.Uri} to expert list for queue {Info.QueueName}");
				// The expert joins _experts before the database calls below, so if one of them
				// throws, the expert stays a member but ExpertAdded is not raised.
				_experts.Add(expert);
				var newPriority = EngineData.Instance.GetPriorityForExpertInQueue(newExpertUri, Info.ID);
				Log.Debug($"Adding expert {expert.Uri} to priority list {newPriority} for queue {Info.QueueName}");
				if (!_priorityLevelExperts.ContainsKey(newPriority))
				{
					Log.Debug($"Priority level does not exist, adding new priority level {newPriority}");
					_priorityLevelExperts[newPriority] = new HashSet<IExpert>();
				}
				_priorityLevelExperts[newPriority].Add(expert);
				if (EngineData.Instance.CantReceiveChats(newExpertUri, Info.ID))
					_noChatExperts.Add(expert);
				var memberships = ExpertData.Instance.GetExpertMembershipsLoginName(expert.LoginName);
				if (memberships.ManagerOfQueues.Contains(Info.ID))
					_managers.Add(expert);
				else if (memberships.ReadonlyManagerOfQueues.Contains(Info.ID))
					_reviewers.Add(expert);
				OnExpertAdded(expert);
			}
			catch (Exception ex)
			{
				Log.Error("Exception in " + ex.TargetSite.Name, ex);
			}
		}

		/// <summary>
		/// Only members can be disabled; an unknown ID just logs a warning. The disabled list is
		/// logged either way.
		/// </summary>
		public void DisableExpert(int expertId)
		{
			if (Contains(expertId))
			{
				Log.Debug($"Disabling expert {expertId} in queue {Info.QueueName}");
				_disabledExperts.Add(this[expertId]);
			}
			else
			{
				Log.Warn("No Expert found in queue with ExpertId: " + expertId);
			}
			Log.Debug(ListDisabledExperts());
		}

		private string ListDisabledExperts()
		{
			var stringBuilder = new StringBuilder($"\nDisabled Experts for Queue {Info.QueueName}\n");
			foreach (var expert in _disabledExperts)
			{
				stringBuilder.AppendLine("\t" + expert.ExpertDN);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Re-enabling lasts only until UpdateExpertList reapplies the database flag.
		/// </summary>
		public void EnableExpert(int expertId)
		{
			if (Contains(expertId))
			{
				Log.Debug($"Enabling expert {expertId} in queue {Info.QueueName}");
				_disabledExperts.Remove(this[expertId]);
			}
			else
			{
				Log.Warn("No Expert found in queue with ExpertId: " + expertId);
			}
			Log.Debug(ListDisabledExperts());
		}

		/// <summary>
		/// Builds one table grouped as available, offline, disabled and no-chat, labelling only the
		/// first row of each group. An expert can appear in several groups. Any level outside the
		/// five handled throws.
		/// </summary>
		public void DebugLogExperts(LogLevel level = LogLevel.Debug)
		{
			var sb = new StringBuilder($"Queue {Info.QueueName}\n");
			var table = new ConsoleTable("Presence", "ID", "URI", "Name", "Chats Today", "Max Chats/Day");
			var presence = "Available";
			foreach (var expert in AvailableExperts)
			{
				table.AddRow(presence, expert.ID, expert.Uri, expert.ExpertDN, expert.ChatsToday, expert.MaxChatsDay);
				presence = string.Empty;
			}
			presence = "Unavailable";
			foreach (var expert in OfflineExperts)
			{
				table.AddRow(presence, expert.ID, expert.Uri, expert.ExpertDN, expert.ChatsToday, expert.MaxChatsDay);
				presence = string.Empty;
			}
			presence = "Disabled";
			foreach (var expert in DisabledExperts)
			{
				table.AddRow(presence, expert.ID, expert.Uri, expert.ExpertDN, expert.ChatsToday, expert.MaxChatsDay);
				presence = string.Empty;
			}
			presence = "No-Chat";
			foreach (var expert in _noChatExperts)
			{
				table.AddRow(presence, expert.ID, expert.Uri, expert.ExpertDN, expert.ChatsToday, expert.MaxChatsDay);
				presence = string.Empty;
			}
			sb.AppendLine(table.ToMinimalString());
			switch (level)
			{
				case LogLevel.Debug: Log.Debug(sb.ToString());
					return;
				case LogLevel.Info: Log.Info(sb.ToString());
					return;
				case LogLevel.Warn: Log.Warn(sb.ToString());
					return;
				case LogLevel.Error: Log.Error(sb.ToString());
					return;
				case LogLevel.Fatal: Log.Fatal(sb.ToString());
					return;
				default: throw new ArgumentOutOfRangeException(nameof(level), level, null);
			}
		}

		public bool IsDisabled(string uri)
		{
			return DisabledExperts.Any(e => e.Uri.Equals(uri, StringComparison.InvariantCultureIgnoreCase));
		}

		/// <summary>
		/// Combines flags. Disabled and NoChat come from the sets even for non-members, while
		/// members also get Admin if applicable plus exactly one of Manager, Reviewer or Agent.
		/// Example: a disabled manager yields Disabled|Manager.
		/// </summary>
		public AgentRoles GetRole(string expertURI)
		{
			var role = AgentRoles.None;
			if(DisabledExperts.Any(e => string.Equals(e.Uri, expertURI, StringComparison.OrdinalIgnoreCase)))
				role |= AgentRoles.Disabled;
			
			if(_noChatExperts.Any(e => string.Equals(e.Uri, expertURI, StringComparison.OrdinalIgnoreCase)))
				role |= AgentRoles.NoChat;

			var expert = this[expertURI];
			if (expert != null)
			{
				if (expert.IsAdmin)
					role |= AgentRoles.Admin;
				if (_managers.Contains(expert))
					role |= AgentRoles.Manager;
				else if (_reviewers.Contains(expert))
					role |= AgentRoles.Reviewer;
				else
					role |= AgentRoles.Agent;
			}
			return role;
		}

	}
}
