using DataLayer.Data;
using DataLayer.DTOs;
using DataLayer.DTOs.Admin;
using DataLayer.DTOs.Queue;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data.Linq;
using Chime.Enums;
using Chime.Utils;
using log4net;

namespace DataLayer
{
	/// <summary>
	/// Class for reading from, writing to the database.
	/// </summary>
	public abstract class QueueData
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static DataSourceType _dataSourceType = DataSourceType.SQL;

		/// <summary>
		/// The queue data is created on the first access to Instance, and _dataSourceType is read
		/// only at that moment. Only SQL yields an instance; every other value throws.
		/// Lazy&lt;T&gt; with a factory caches a thrown exception, so every later access throws the
		/// same one.
		/// </summary>
		private static readonly Lazy<IQueueData> Lazy = new Lazy<IQueueData>(() =>
		{
			switch (_dataSourceType)
			{
				case DataSourceType.SQL:
					return new SqlQueueData();
				case DataSourceType.SQLite:
					throw new NotImplementedException();
				default:
					throw new NotSupportedException("QueueData._dataSourceType = " + _dataSourceType);
			}
		});

		/// <summary>
		/// Singleton instance
		/// </summary>
		public static IQueueData Instance => Lazy.Value;

		/// <summary>
		/// Each method opens and disposes its own data context, so no entity state is shared
		/// between calls. Results are materialised with ToList or copied into DTOs before the
		/// context is disposed.
		/// </summary>
		private class SqlQueueData : IQueueData
		{
			#region public methods
			/// <summary>
			/// Returns the URI for the queue with the specified id
			/// </summary>
			public string GetQueueUri(int queueId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					string queueUri = (from q in dataContext.Queues where q.QueueID == queueId select q.Channel.URI).FirstOrDefault();
					// Also throws when the queue exists but its channel URI is null, since the
					// projection gives null either way.
					if (queueUri == null)
					{
						throw new ArgumentException("No queue with queueId " + queueId + " found", nameof(queueId));
					}
					return queueUri;
				}
			}

			/// <summary>
			/// Returns the id for the queue with the specified uri
			/// </summary>
			public int GetQueueId(string queueUri)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueUri);
					if (queue == null)
					{
						throw new ArgumentException("No queue with queueUri " + queueUri + " found", nameof(queueUri));
					}
					return queue.QueueID;
				}
			}

			/// <summary>
			/// Gets a value representing whether a queue with the given queueId exists
			/// </summary>
			public bool QueueExists(int queueID)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					return dataContext.GetQueue(queueID) != null;
				}
			}

			/// <summary>
			/// Gets a list of queues populating the queue grid
			/// </summary>
			public List<QueueGridData> GetQueueGridData(List<int> queueIds)
			{
				if (queueIds == null) throw new ArgumentNullException(nameof(queueIds));
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					// The results are materialised before QueueGridData is built, so construction
					// and sorting by name run in memory.
					return (from q in dataContext.Queues
							.NonArchived()
							.WithQueueIDs(queueIds)
						select new QueueGridTemp(q))
						.ToList()
						.Select((q) =>
						{
							return new QueueGridData(q);
						}).ToList()
						.OrderBy((s) => s.name).ToList();
				}
			}

			/// <summary>
			/// Gets a list of all queues
			/// </summary>
			public List<QueueGridData> GetQueues()
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					return dataContext.Queues
						.NonArchived()
						.ToList()
						.Select(q => new QueueGridData(q)).ToList();
				}
			}

			/// <summary>
			/// Gets the list of lines which are not attached to a queue
			/// </summary>
			public List<DispatcherGridInfo> GetUnassignedDispatchers()
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					IQueryable<Channel> dispatchers = dataContext.Channels
							.NonArchived()
							.IsDispatcher()
							.NotAssigned();

					List<int> aliases = (from ad in dataContext.AliasDispatchers
										 select ad.DispatcherID).ToList();

					// Alias dispatcher ids are loaded into memory and filtered after the query
					// runs. A channel used as an alias dispatcher is left out even when no queue
					// uses it.
					return
						(from d in dispatchers
						 select new DispatcherGridInfo(d)
						).ToList()
						.OrderBy((s) => s.sip)
						.Where(d => !aliases.Contains(d.id)).ToList();
				}
			}

			/// <summary>
			/// Gets the QueueWeeklySchedule for a link
			/// </summary>
			public QueueWeeklySchedule GetQueueSchedule(int id)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = (from q in dataContext.Queues
								   where q.QueueID == id
								   select q).FirstOrDefault();
					if (queue != null)
					{
						return new QueueWeeklySchedule(queue.QueueSchedule, queue.AlwaysOn);
					}
					throw new ArgumentException("No queue with QueueID " + id, nameof(id));
				}
			}

			/// <summary>
			/// Gets a list of all of the standard replies associated with the given queue
			/// </summary>
			public List<QueueStandardReply> GetStandardRepliesForQueue(int queueId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueId);
					if (queue == null)
					{
						throw new ArgumentException("No queue with id " + queueId + " found", nameof(queueId));
					}

					// StandardReplies is loaded through the open context; ToList copies it before
					// the context is disposed.
					return queue.StandardReplies.Select(r => new QueueStandardReply(r)).ToList();
				}
			}

			/// <summary>
			/// Gets a list of all of the base text resources, returned as (id, name) pairs.
			/// </summary>
			public List<KeyValuePair<int, string>> GetBaseTextResourceIDNames()
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					return dataContext.TextResourceSets.Select(tr => new KeyValuePair<int, string>(tr.Id, tr.Name)).ToList();
				}
			}

			/// <summary>
			/// Gets a list of all of the standard reply types, returned as (id, typeString) pairs.
			/// </summary>
			public List<KeyValuePair<int, string>> GetStandardReplyTypes()
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					return dataContext.StandardReplyTypes.Select(sr => new KeyValuePair<int, string>(sr.TypeID, sr.Type)).ToList();
				}
			}

			/// <summary>
			/// Gets the settings for the specified queue
			/// </summary>
			public QueueSettings GetQueueSettings(int queueId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueId);

					if (queue == null)
					{
						throw new ArgumentException("No queue with id " + queueId + " found", nameof(queueId));
					}

					return new QueueSettings(queue);
				}
			}

			/// <summary>
			/// Gets a list of all of the experts assigned to the given queue
			/// </summary>
			public List<QueueSettingsExpert> GetExpertsInQueue(int queueId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					// Distinct by expert id keeps the first row per expert when several active
					// entries exist. Sorting by last name then runs in memory.
					return
						(from qe in dataContext.QueueExperts.Active().InQueue(queueId)
						 select new QueueSettingsExpert(qe)
						).ToList().Distinct(new QueueSettingsExpertComparer())
						.OrderBy(s => s.lastName)
						.ToList();
				}
			}

			/// <summary>
			/// Gets the number of agents assigned to a particular queue
			/// </summary>
			public int AgentCount(int queueId)
			{
				using (QMLyncDataContext dc = DataExtensions.GetContext())
				{
					// Entries flagged DisabledAtStart are not counted.
					return dc.QueueExperts.Active().InQueue(queueId).Count(qe => !qe.DisabledAtStart);
				}
			}

			/// <summary>
			/// Gets the queue id associated with the specified queue
			/// </summary>
			public int GetQueueIdForAlias(string queueUri)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					// An alias dispatcher mapping takes precedence over the queue's own channel
					// URI.
					AliasDispatcher dispatcher = dataContext.AliasDispatchers.FirstOrDefault(ad => ad.Channel.URI == queueUri);

					if (dispatcher != null)
					{
						return dispatcher.QueueID;
					}

					var queue = dataContext.Queues.Where(q => q.Channel.URI == queueUri).Select(q => new { q.QueueID }).FirstOrDefault();

					if (queue != null)
					{
						return queue.QueueID;
					}

					throw new ArgumentException("No queue found matching alias " + queueUri, nameof(queueUri));
				}
			}

			/// <summary>
			/// Gets the settings for virtual agents in the given queue.
			/// </summary>
			public QueueVirtualAgents GetQueueVirtualAgents(int queueId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					return new QueueVirtualAgents(dataContext.GetQueue(queueId));
				}
			}

			/// <summary>
			/// Gets a list of all experts who partially match a certain name fragment
			/// </summary>
			public List<QueueExpertPickerGridData> SearchExperts(string fragment)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					return
						(from w in dataContext.Experts
								.NonArchived()
								.SearchNames(fragment)
						 select new QueueExpertPickerGridData(w)
						 ).ToList()
						.OrderBy((e) => e.lastName).ToList();
				}
			}

			/// <summary>
			/// Returns -1 when the queue is missing. Without a parsed license key the limit is
			/// int.MaxValue. Archived entries are excluded but disabled ones still count, unlike
			/// AgentCount. Example: 10 provisioned and 7 active entries gives 3. The result goes
			/// negative when more entries exist than are provisioned.
			/// </summary>
			public int GetNumberFreeExpertSlotsForQueue(int queueId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue q = dataContext.GetQueue(queueId);
					if (q == null)
					{
						return -1;
					}
					// A queue with no license passes null to Parse. A null parsed key leaves the
					// limit at int.MaxValue.
					LicenseKey key = LicenseKey.Parse(q.License?.Key);
					int max = int.MaxValue;
					if (key != null)
					{
						max = key.NumberExpertsProvisioned;
					}

					try
					{
						int current = dataContext.QueueExperts.Count(qe => qe.QueueID == queueId && !qe.IsArchived);
						return max - current;
					}
					catch (OverflowException e)
					{
						// An OverflowException is logged and reported as -1, the same value as a
						// missing queue.
						Log.Error("Exception in " + e.TargetSite.Name, e);
						return -1;
					}
				}
			}

			/// <summary>
			/// Adds a experts to the queue
			/// </summary>
			/// <param name="queueId">queue id</param>
			/// <param name="expertsToAdd">experts to add</param>
			/// <param name="addedById">ExpertID of user adding the experts</param>
			public void AddExpertsToQueue(int queueId, IEnumerable<DTOs.QueueExpert> expertsToAdd, int? addedById)
			{
				if (expertsToAdd == null) throw new ArgumentNullException(nameof(expertsToAdd));
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					// Rows queued with InsertOnSubmit are not visible to the Any query below until
					// SubmitChanges runs. This set is what stops an id repeated in the same batch
					// from being inserted twice.
					HashSet<int> addedExpertIds = new HashSet<int>();
					foreach (DTOs.QueueExpert qexpert in expertsToAdd)
					{
						if (addedExpertIds.Contains(qexpert.id))
						{
							continue;
						}
						Expert expert = dataContext.GetExpert(qexpert.id);
						if (expert == null)
						{
							// Unknown expert ids are skipped without error.
							continue;
						}
						Log.DebugFormat("Adding expert {0} to queue {1}", qexpert.id, queueId);
						if (!dataContext.QueueExperts.Any(qe => qe.ExpertID == qexpert.id && qe.QueueID == queueId && !qe.IsArchived))
						{
							Data.QueueExpert add = qexpert.Create(queueId);
							add.AddedById = addedById;
							dataContext.QueueExperts.InsertOnSubmit(add);
							addedExpertIds.Add(add.ExpertID);
						}
					}
					// All inserts from the batch go in one SubmitChanges.
					dataContext.SubmitChanges();
				}
			}

			/// <summary>
			/// Updates the experts associated with the given queue id.
			/// </summary>
			/// <param name="queueId">queue id</param>
			/// <param name="experts">experts</param>
			/// <param name="updatedById">ExpertID of user updating the experts</param>
			public void UpdateExpertsForQueue(int queueId, IEnumerable<DTOs.QueueExpert> experts, int? updatedById)
			{
				if (experts == null) throw new ArgumentNullException(nameof(experts));
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					if (!dataContext.Queues.Any(q => q.QueueID == queueId))
					{
						throw new ArgumentException("No queue with id " + queueId + " exists", nameof(queueId));
					}

					// Experts without an active entry in this queue are ignored, so this method
					// never adds experts.
					foreach (DTOs.QueueExpert qexpert in experts)
					{
						Data.QueueExpert existingEntry = dataContext.QueueExperts.FirstOrDefault(qe => qe.ExpertID == qexpert.id && qe.QueueID == queueId && !qe.IsArchived);

						if (existingEntry != null)
						{
							if (qexpert.disabledAtStart != existingEntry.DisabledAtStart)
							{
								// For status changes to disabled/enabled, we upsert (calling update causes subscription issues)
								// Remove the existing entry
								existingEntry.RemovedTimestamp = DateTime.UtcNow;
								existingEntry.RemovedById = updatedById;
								existingEntry.IsArchived = true;
								// And insert a new one with the updated value
								Data.QueueExpert add = qexpert.Create(queueId);
								add.AddedById = updatedById;
								dataContext.QueueExperts.InsertOnSubmit(add);
							}
							else
							{
								// When DisabledAtStart is unchanged, the existing row is edited in
								// place.
								qexpert.Update(existingEntry);
							}
						}
					}
					// Archived rows, inserted rows and in-place edits for the whole batch are
					// saved in one SubmitChanges.
					dataContext.SubmitChanges();
				}
			}

			/// <summary>
			/// Removes an expert from the queue
			/// </summary>
			/// <param name="queueId">queue id</param>
			/// <param name="expertId">expert id</param>
			/// <param name="removerId">ExpertID of user removing the expert</param>
			public void RemoveExpertFromQueue(int queueId, int expertId, int? removerId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					if (!dataContext.Queues.Any(q => q.QueueID == queueId))
					{
						throw new ArgumentException("No queue with id " + queueId + " exists", nameof(queueId));
					}
					// Soft delete: every active row for this expert and queue is archived. With no
					// such row nothing changes, and only a missing queue throws.
					foreach (var queueExpert in dataContext.QueueExperts.Where(qe => qe.ExpertID == expertId && qe.QueueID == queueId && !qe.IsArchived))
					{
						queueExpert.RemovedTimestamp = DateTime.UtcNow;
						queueExpert.IsArchived = true;
						queueExpert.RemovedById = removerId;
					}
					dataContext.SubmitChanges();
				}
			}

			/// <summary>
			/// Sets the queue's virtual agent mapping
			/// </summary>
			public void SetQueueVirtualAgent(int queueId, QueueVirtualAgents queueVirtualAgents)
			{
				if (queueVirtualAgents == null) throw new ArgumentNullException(nameof(queueVirtualAgents));
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueId);

					if (queue == null)
					{
						throw new ArgumentException("No queue with id " + queueId + " found", nameof(queueId));
					}

					queueVirtualAgents.Update(queue);

					dataContext.SubmitChanges();
				}
			}

			public List<int> GetQueuesWithVirtualAgent(int vaId)
			{
				try
				{
					using (QMLyncDataContext dataContext = DataExtensions.GetContext())
					{
						// A queue matches if the agent is in any of its four virtual agent slots.
						// Any exception is logged and yields an empty list, the same result as no
						// match.
						return dataContext.Queues.Where(q => q.PreVAID == vaId || q.ConvVAID == vaId || q.PostVAID == vaId || q.AgentConnectedVAID == vaId).Select(q => q.QueueID).ToList();
					}
				}
				catch (Exception e)
				{
					Log.Error("Exception at " + e.TargetSite, e);
					return new List<int>();
				}
			}

			public RoutingSettings GetRoutingSettingsForQueue(int queueId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					// Returns null when the queue does not exist, unlike most lookups here, which
					// throw.
					return
						(from q in dataContext.Queues
						 where q.QueueID == queueId
						 select new RoutingSettings(q)).FirstOrDefault();
				}
			}

			public void UpdateRoutingSettingsForQueue(int queueId, RoutingSettings settings)
			{
				if (settings == null) throw new ArgumentNullException(nameof(settings));

				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueId);

					if (queue == null)
					{
						throw new ArgumentException("No queue with id " + queueId + " found", nameof(queueId));
					}

					settings.Update(queue);

					dataContext.SubmitChanges();
				}
			}

			public TextResourceDetails GetBaseTextResource(int id)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					TextResourceSet textResource = dataContext.TextResourceSets.FirstOrDefault(t => t.Id == id);
					if (textResource == null)
					{
						throw new ArgumentException("No text resource with id " + id + "found!", nameof(id));
					}

					return new TextResourceDetails(textResource);
				}
			}

			public void SetTextResourceForQueue(int queueId, QueueTextResource resource)
			{
				if (resource == null) throw new ArgumentNullException(nameof(resource));
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueId);
					if (queue == null)
					{
						throw new ArgumentException("No queue with id " + queueId + " found", nameof(queueId));
					}

					EntitySet<QueueTextResourceValue> queueTextResourceValues = queue.QueueTextResourceValues;

					resource.Update(queueId, queueTextResourceValues);

					dataContext.SubmitChanges();
				}
			}

			/// <summary>
			/// Enables or disables a queue
			/// </summary>
			/// <param name="queueId">queue id</param>
			/// <param name="isEnabled">queue status to change to</param>
			public void SetEnabled(int queueId, bool isEnabled)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueId);
					if (queue == null)
					{
						throw new ArgumentException("No queue with id " + queueId + " found", nameof(queueId));
					}
					queue.IsEnabled = isEnabled;
					dataContext.SubmitChanges();
					if (isEnabled)
					{
						Log.Debug("Queue " + queueId + " enabled");
					}
					else
					{
						Log.Debug("Queue " + queueId + " disabled");
					}
				}
			}

			/// <summary>
			/// Gets the queue's basic settings
			/// </summary>
			public QueueBasicSettings GetBasicQueueSettings(int queueId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					// Null when the queue does not exist.
					return
						(from q in dataContext.Queues
						 where q.QueueID == queueId
						 select new QueueBasicSettings(q)).FirstOrDefault();
				}
			}

			/// <summary>
			/// Sets the queue's basic settings
			/// </summary>
			public ComponentRequiresRestart SetBasicSettingsForQueue(int queueId, QueueBasicSettings settings)
			{
				if (settings == null) throw new ArgumentNullException(nameof(settings));

				// Non-positive mode and language ids are rejected before any database work.
				if (settings.queueMode <= 0)
				{
					throw new ArgumentException("Please select a valid queue mode");
				}
				if (settings.language <= 0)
				{
					throw new ArgumentException("Please select a valid language");
				}

				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueId);
					if (queue == null)
					{
						throw new ArgumentException("No queue with id " + queueId + " found", nameof(queueId));
					}

					// The chosen web client must exist.
					if (!dataContext.WebClients.Any(wc => wc.WebClientID == settings.webClientID))
					{
						throw new InvalidOperationException("Invalid webclient selection");
					}

					// Diff must run before Update, because Update changes the queue and the
					// comparison would then see the new values instead of the stored ones.
					ComponentRequiresRestart ret = settings.Diff(queue);

					settings.Update(queue, dataContext);

					dataContext.SubmitChanges();

					return ret;
				}
			}

			/// <summary>
			/// Archives a queue.
			/// </summary>
			public void ArchiveQueue(int queueId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueId);
					if (queue == null)
					{
						throw new ArgumentException("No queue with id " + queueId + " found", nameof(queueId));
					}

					// Archiving releases the license, moves the queue onto the placeholder
					// dispatcher, and removes its web client join and alias dispatchers, all in
					// the single SubmitChanges at the end. GetDummyDispatcherID opens its own
					// context and throws if the placeholder channel is missing, before anything
					// here is submitted.
					queue.IsArchived = true;
					queue.LicenseID = null;

					//Resassign queue to dummy dispatcher
					queue.ChannelsID = GetDummyDispatcherID();
					//remove webclientjoin if it exists
					if (queue.WebClientJoin != null)
					{
						dataContext.WebClientJoins.DeleteOnSubmit(queue.WebClientJoin);
					}
					dataContext.AliasDispatchers.DeleteAllOnSubmit(dataContext.AliasDispatchers.Where(d => d.QueueID == queueId));

					dataContext.SubmitChanges();
				}
			}

			/// <summary>
			/// Creates a new queue
			/// </summary>
			/// <param name="settings">queue settings</param>
			/// <param name="creatorUri">The sip of the user creating the queue</param>
			/// <returns>newly created queue's id</returns>
			public int CreateQueue(QueueBasicSettings settings, string creatorUri)
			{
				if (settings == null) throw new ArgumentNullException(nameof(settings));
				using (QMLyncDataContext dc = DataExtensions.GetContext())
				{
					// The name check covers archived queues too.
					if (dc.Queues.Any(q => q.Name == settings.name))
					{
						throw new InvalidOperationException("A queue named " + settings.name + " already exists");
					}

					Channel channel = dc.Channels.FirstOrDefault(c => c.ChannelID == settings.dispatcherID);
					if (channel == null)
					{
						throw new ArgumentException("Selected dispatcher does not exist - " + settings.dispatcherID, nameof(settings));
					}

					// First throws if there is no organization. The creator fallback below
					// likewise needs at least one expert.
					Organization organization = dc.Organizations.First();

					TextResourceSet textResource = dc.TextResourceSets.FirstOrDefault();
					QueueTextResource defaultResources;
					if (textResource == null)
					{
						defaultResources = QueueTextResource.Default;
					}
					else
					{
						defaultResources = textResource.BuildFrom();
					}

					// An unknown creatorUri falls back to the first expert rather than failing.
					var creatorId = dc.GetExpert(creatorUri)?.ExpertID ?? dc.Experts.First().ExpertID;
					Queue queue = settings.CreateNew(channel, organization, defaultResources, creatorId);

					// The queue is submitted first so that its generated QueueID is available for
					// the standard reply below. The two submits are separate, so a failure in the
					// second leaves the queue created without the reply.
					dc.Queues.InsertOnSubmit(queue);
					dc.SubmitChanges();

					StandardReply teamsLink = new StandardReply
					{
						Body = "[Join online conference](@Model.ConferenceUri)",
						Description = "Link to Teams conference",
						LanguageID = 1,
						QueueID = queue.QueueID,
						Name = "Teams Conference Link",
						TypeID = ReplyType.Text
					};
					dc.StandardReplies.InsertOnSubmit(teamsLink);
					dc.SubmitChanges();

					return queue.QueueID;
				}
			}

			/// <summary>
			/// Assigns the default WebClient to a queue
			/// </summary>
			public void AssignInitialQueueWebClient(int queueId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					WebClientJoin newWebClient = new WebClientJoin
					{
						QueueID = queueId,
						WebClientID = 1 //the DefaultWebClient id
					};

					dataContext.WebClientJoins.InsertOnSubmit(newWebClient);
					dataContext.SubmitChanges();
				}
			}

			/// <summary>
			/// Gets the id of the No Dispatcher Assigned dispatcher
			/// </summary>
			public int GetDummyDispatcherID()
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					// Matches on a substring of the URI. First throws InvalidOperationException
					// when no such channel exists.
					return dataContext.Channels.Where(d => d.URI.Contains("No Dispatcher Assigned")).First().ChannelID;
				}
			}

			/// <summary>
			/// Sets the schedule for a queue
			/// </summary>
			public void SetScheduleForQueue(int queueId, bool isScheduled, QueueScheduleData schedule, bool alwaysOn)
			{
				// A schedule is required only when isScheduled is true. Otherwise it is ignored
				// and the schedule link is cleared. AlwaysOn is saved in both cases.
				if (isScheduled && schedule == null) throw new ArgumentNullException(nameof(schedule));
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueId);
					if (queue == null)
					{
						throw new ArgumentException("No queue with id " + queueId + " found", nameof(queueId));
					}

					queue.AlwaysOn = alwaysOn;

					if (!isScheduled)
					{
						queue.ScheduleID = null;

						dataContext.SubmitChanges();
						return;
					}

					schedule.Assign(queue);
					dataContext.SubmitChanges();
				}
			}

			/// <summary>
			/// Retrieves a single standard reply
			/// </summary>
			public QueueStandardReply GetStandardReply(int replyId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					StandardReply reply = dataContext.StandardReplies.FirstOrDefault(sr => sr.ReplyID == replyId);
					if (reply == null)
					{
						throw new ArgumentException("No Standard Reply with id " + replyId, nameof(replyId));
					}
					return new QueueStandardReply(reply);
				}
			}

			/// <summary>
			/// Saves a queue standard reply
			/// </summary>
			public void SaveStandardReplyForQueue(int queueId, QueueStandardReply reply)
			{
				if (reply == null)
				{
					throw new ArgumentNullException(nameof(reply));
				}
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					if (dataContext.GetQueue(queueId) == null)
					{
						throw new ArgumentException("No queue with id " + queueId + " found", nameof(queueId));
					}

					StandardReply templateEntity;
					// An id of 0 means a new reply; any other id must name an existing reply.
					if (reply.id == 0)
					{
						templateEntity = reply.Create(queueId);
						dataContext.StandardReplies.InsertOnSubmit(templateEntity);
					}
					else
					{
						templateEntity = dataContext.StandardReplies.FirstOrDefault(r => r.ReplyID == reply.id);
						if (templateEntity == null)
						{
							throw new ArgumentException("No Standard Reply with id " + reply.id, nameof(reply));
						}

						reply.Update(templateEntity);
					}
					dataContext.SubmitChanges();
				}
			}

			/// <summary>
			/// Deletes a standard reply
			/// </summary>
			public void DeleteStandardReply(int replyId)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					StandardReply target = dataContext.StandardReplies.FirstOrDefault(r => r.ReplyID == replyId);
					if (target == null)
					{
						throw new ArgumentException("No standard reply with id " + replyId, nameof(replyId));
					}

					dataContext.StandardReplies.DeleteOnSubmit(target);
					dataContext.SubmitChanges();
				}
			}

			/// <summary>
			/// Gets the list of queue ids matching the filter.
			/// </summary>
			public List<int> GetQueueIds(QueueFilter filter = QueueFilter.All)
			{
				using (var dc = DataExtensions.GetContext())
				{
					var query = dc.Queues.NonArchived();
					// The enabled and disabled flags each narrow the query independently. Only one
					// platform flag is applied, checked in the order Lync, Office365, SignalR.
					if (filter.HasFlag(QueueFilter.Enabled))
					{
						query = query.Enabled();
					}
					if (filter.HasFlag(QueueFilter.Disabled))
					{
						query = query.Where(q => !q.IsEnabled);
					}
					if (filter.HasFlag(QueueFilter.Lync))
					{
						query = query.Lync();
					}
					else if (filter.HasFlag(QueueFilter.Office365))
					{
						query = query.O365();
					}
					else if (filter.HasFlag(QueueFilter.SignalR))
					{
						query = query.SignalR();
					}
					return query.Select(q => q.QueueID).ToList();
				}
			}

			/// <summary>
			/// Gets the alert targets
			/// </summary>
			public QueueAlertSettings GetAlertSettings(int queueId)
			{
				using (var dc = new SqlDataContext())
				{
					return new QueueAlertSettings(queueId, dc);
				}
			}

			/// <summary>
			/// Gets whether the queue has whitelisting enabled. Exclusively
			/// for the design time editor.
			/// </summary>
			public bool IsWhitelistEnabledForQueue(int queueId)
			{
				using (var dc = DataExtensions.GetContext())
				{
					// A missing queue gives false.
					var val = dc.Queues.Where(q => q.QueueID == queueId).Select(q => q.WhiteListEnabled).FirstOrDefault();
					return val;
				}
			}

			/// <summary>
			/// Gets the list of queue whitelists. Exclusively for the
			/// queue editor.
			/// </summary>
			public List<DirectorySearchResult> GetWhitelistedGroupsForQueue(int queueId)
			{
				using (var dc = DataExtensions.GetContext())
				{
					return dc.QueueWhitelistAlertGroups.Where(g => g.QueueID == queueId)
						.Select(g => new DirectorySearchResult
						{
							Label = g.SAMAccountName,
							Value = g.CN,
							Tooltip = g.Description ?? g.CN
						}).ToList();
				}
			}

			/// <summary>
			/// Add a whitelist record for a queue. Exclusively for the
			/// design time editor.
			/// </summary>
			public void AddWhitelistedAlertGroupForQueue(int queueId, string cn, string sam, string description)
			{
				using (var dc = DataExtensions.GetContext())
				{
					// A group already whitelisted for this queue by SAM account name is silently
					// ignored, even if cn or description differ.
					if (dc.QueueWhitelistAlertGroups.Any(wl => wl.QueueID == queueId && wl.SAMAccountName == sam))
					{
						return;
					}

					// Blank descriptions are stored as null, which makes the whitelist tooltip
					// fall back to CN.
					var w = new QueueWhitelistAlertGroup
					{
						QueueID = queueId,
						CN = cn,
						SAMAccountName = sam,
						Description = string.IsNullOrWhiteSpace(description) ? null : description
					};
					dc.QueueWhitelistAlertGroups.InsertOnSubmit(w);
					dc.SubmitChanges();
				}
			}

			/// <summary>
			/// Deletes a whitelist record for a queue. Exclusively for
			/// the design time editor.
			/// </summary>
			public void DeleteWhitelistedAlertGroupForQueue(int queueId, string sam)
			{
				using (var dc = DataExtensions.GetContext())
				{
					// Deleting a group that is not whitelisted is a no-op.
					var el = dc.QueueWhitelistAlertGroups.Where(g => g.QueueID == queueId && g.SAMAccountName == sam);
					dc.QueueWhitelistAlertGroups.DeleteAllOnSubmit(el);
					dc.SubmitChanges();
				}
			}

			/// <summary>
			/// Gets the id and name of all non-archived queues.
			/// Exclusive for Lync Online integration.
			/// </summary>
			public List<Tuple<int, string>> GetLyncOnlineQueueIdsAndNames()
			{
				using (var dc = DataExtensions.GetContext())
				{
					return dc.Queues
						.NonArchived()
						.Select(q => new Tuple<int, string>(q.QueueID, q.Name)).ToList();
				}
			}

			public List<LyncOnlineQueueInfo> GetAllQueueProcessInfo()
			{
				using (var dc = DataExtensions.GetContext())
				{
					return dc.Queues
						.NonArchived()
						.Select(q => new LyncOnlineQueueInfo(q)).ToList();
				}
			}

			/// <summary>
			/// Gets a list of all session tags for the given queue.
			/// </summary>
			public List<DTOs.Admin.SessionTag> GetAllSessionTagsForQueue(int queueId)
			{
				using (var dc = DataExtensions.GetContext())
				{
					return dc.SessionTags.Where(st => st.QueueID == queueId).Select(t => new DTOs.Admin.SessionTag(t)).ToList();
				}
			}

			/// <summary>
			/// Creates a session tag for the given queue.
			/// </summary>
			public DTOs.Admin.SessionTag CreateSessionTagForQueue(int queueId, string tag)
			{
				using (var dc = DataExtensions.GetContext())
				{
					if (dc.GetQueue(queueId) == null)
					{
						throw new ArgumentException("Queue " + queueId + " does not exist", nameof(queueId));
					}

					// Tags are unique per queue.
					if (dc.SessionTags.Any(t => t.Tag == tag && t.QueueID == queueId))
					{
						throw new InvalidOperationException("Tag already exists - " + tag);
					}

					if (tag == null)
					{
						throw new ArgumentException("Tag is null");
					}

					var sessionTag = new Data.SessionTag
					{
						Tag = tag,
						QueueID = queueId
					};

					dc.SessionTags.InsertOnSubmit(sessionTag);
					dc.SubmitChanges();

					return new DTOs.Admin.SessionTag(sessionTag);
				}
			}

			/// <summary>
			/// Deletes a session tag via its id for a queue.
			/// </summary>
			public void DeleteSessionTagForQueue(int queueId, int tagID)
			{
				using (var dc = DataExtensions.GetContext())
				{
					var tag = dc.SessionTags.FirstOrDefault(t => t.SessionTagID == tagID && t.QueueID == queueId);

					if (tag == null)
					{
						throw new ArgumentException("Tag does not exist", nameof(tagID));
					}

					dc.SessionTags.DeleteOnSubmit(tag);
					// The tag's joins are deleted in the same submit as the tag.
					dc.SessionTagJoins.DeleteAllOnSubmit(tag.SessionTagJoins);
					dc.SubmitChanges();
				}
			}

			/// <summary>
			/// Gets the parameters to the routing strategy for the given
			/// queue.
			/// </summary>
			public RoutingParameters GetRoutingParametersForQueue(int queueId)
			{
				using (var dc = DataExtensions.GetContext())
				{
					Queue queue = dc.GetQueue(queueId);
					if (queue == null)
					{
						throw new ArgumentException("No queue with id " + queueId + " found");
					}
					return RoutingUtils.ExtractRoutingParameters(queue.RoutingStrategy);
				}
			}

			/// <summary>
			/// Gets the queue to roll over to for the queue with the given uri, or null there is none set.
			/// </summary>
			/// <exception cref="ArgumentException">If no queue exists with a matching uri.</exception>
			public string GetRolloverQueueUriForQueue(string queueUri)
			{
				using (var dc = DataExtensions.GetContext())
				{
					Queue queue = dc.Queues.FirstOrDefault(q => q.Channel.URI == queueUri);

					if (queue == null)
					{
						throw new ArgumentException("No queue with dispatcher URI " + queueUri + " found", queueUri);
					}

					// If the property is null (i.e. no rollover set), this will just return null
					return queue.RolloverQueue?.Channel.URI;
				}
			}

			/// <summary>
			/// Gets the queue name
			/// </summary>
			public string GetQueueName(int queueID)
			{
				using (var dataContext = DataExtensions.GetContext())
				{
					try
					{
						// Returns null both for a missing queue and for any exception, which is
						// logged.
						return dataContext.GetQueue(queueID)?.Name;
					}
					catch (Exception e)
					{
						Log.Error("Exception: " + e.Message);
						return null;
					}
				}
			}

			/// <summary>
			/// Gets a list of (queueId, queueName) pairs for all queues.
			/// </summary>
			public Dictionary<int, string> QueueNames()
			{
				using (var dataContext = DataExtensions.GetContext())
				{
					// Includes archived queues. QueueID is the key, so ids must be unique.
					return dataContext.Queues.ToDictionary(q => q.QueueID, q => q.Name);
				}
			}

			/// <summary>
			/// Gets the licence key for a queue.
			/// </summary>
			public string LicenceKey(int queueID)
			{
				using (var dataContext = DataExtensions.GetContext())
				{
					try
					{
						// Only the queue lookup is null-guarded. Any failure reading the key is
						// logged and reported as null, the same as a missing queue.
						return dataContext.GetQueue(queueID)?.License.Key;
					}
					catch (Exception e)
					{
						Log.Error("Exception in " + e.TargetSite.Name, e);
						return null;
					}
				}
			}

			/// <summary>
			/// Gets the licence key for a queue using its LicenseID.
			/// </summary>
			public string LicenceKeyByLID(int licxID)
			{
				// -1 returns null without querying. Single throws when zero or several licenses
				// match, and that is logged and reported as null.
				if (licxID == -1)
				{
					return null;
				}
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					try
					{
						return dataContext.Licenses.Single(l => l.LicenseID == licxID).Key;
					}
					catch (Exception e)
					{
						Log.Error("Exception in " + e.TargetSite.Name, e);
						return null;
					}
				}
			}

			/// <summary>
			/// Gets the QueueTextResource object for a queue
			/// </summary>
			public QueueTextResource GetQueueTextResource(int queueID)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueID);
					if (queue != null)
					{
						List<QueueTextResourceValue> textResources = queue.QueueTextResourceValues.ToList();

						return new QueueTextResource(queueID, textResources);
					}
					throw new ArgumentException("No queue with QueueID " + queueID, nameof(queueID));
				}
			}

			/// <summary>
			/// Gets the additional settings of a queue by id.
			/// </summary>
			/// <param name="queueID">the id of the queue to query</param>
			public AdvancedQueueSettings GetAdvancedQueueSettings(int queueID)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueID);
					return new AdvancedQueueSettings(queue);
				}
			}

			/// <summary>
			/// Sets the additional settings of a queue by id.
			/// </summary>
			public void SetAdvancedQueueSettings(int queueID, AdvancedQueueSettings settings)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueID);
					// A missing queue is ignored without error.
					if (queue != null)
					{
						queue.QueueEmail = settings.queueEmail;
						queue.TargetASA = settings.target.asa;
						queue.TargetChatDuration = settings.target.duration;
						queue.TargetConcurrent = settings.target.concurrency;
						queue.EnableCWE = settings.cwe.cweEnabled;
						queue.ExpertUrl = settings.cwe.cweUrl;
						queue.UseQueueEmailAddress = settings.useDispatcherEmail;
						queue.AllowAgentsToDisable = settings.AllowAgentsToDisable;
						queue.SendEmailOnTimeout = settings.sendEmailOnTimeout;
						queue.SendEmailOnTimeoutRecipients = settings.sendEmailOnTimeoutRecipients;
						queue.SendEmailOnTimeoutSubject = settings.sendEmailOnTimeoutSubject;
						queue.SendEmailOnTimeoutBody = settings.sendEmailOnTimeoutBody;

						dataContext.SubmitChanges();
					}
				}
			}

			/// <summary>
			/// Gets the queue license
			/// </summary>
			/// <param name="queueID">queue to query</param>
			public QueueLicense GetQueueLicense(int queueID)
			{
				using (QMLyncDataContext dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueID);
					if (queue != null)
					{
						var lic = queue.License;
						// Null when the queue has no license; a missing queue throws instead.
						return lic != null ?
							new QueueLicense(lic.Key, lic.LicenseID) :
							null;
					}
					throw new ArgumentException("No queue with QueueID " + queueID, nameof(queueID));
				}
			}

			/// <summary>
			/// Set the queue's suggestions settings.
			/// </summary>
			public void SetQueueSuggestionSettings(int queueID, SuggestionSettingsModel model)
			{
				if (model == null) throw new ArgumentNullException(nameof(model));

				using (var dataContext = DataExtensions.GetContext())
				{
					Queue queue = dataContext.GetQueue(queueID);
					if (queue != null)
					{
						queue.SortSuggestionsByUpVotes = model.SortByUpVotes;
						queue.ShowUnTaggedSuggestionsPublicly = model.ShowUnTaggedSuggestionsOnGuestDashboard;
                        // Stored as int, and GetQueueSuggestionSettings casts it back, so the
                        // enum's numeric values must stay stable.
                        queue.SuggestionsViewMode = (int)model.SuggestionViewMode;

						dataContext.SubmitChanges();
					}
					else
					{
						throw new ArgumentException("No queue with QueueID " + queueID, nameof(queueID));
					}
				}
			}

			/// <summary>
			/// Gets the queue's suggestion settings.
			/// </summary>
			public SuggestionSettingsModel GetQueueSuggestionSettings(int queueID)
			{
				using (var dataContext = DataExtensions.GetContext())
				{
					var queue = dataContext.GetQueue(queueID);
					if (queue == null)
					{
						// A missing queue raises a plain Exception here rather than
						// ArgumentException.
						throw new Exception("No queue exists for ID = " + queueID);
					}

					return new SuggestionSettingsModel()
					{
						SortByUpVotes = queue.SortSuggestionsByUpVotes,
						ShowUnTaggedSuggestionsOnGuestDashboard = queue.ShowUnTaggedSuggestionsPublicly,
						SuggestionViewMode = (SuggestionViewMode)queue.SuggestionsViewMode
					};
				}
			}
			#endregion
		}

		/// <summary>
		/// Equality is by expert id only, and the hash is the id itself. A null never equals
		/// anything, including another null.
		/// </summary>
		private class QueueSettingsExpertComparer : IEqualityComparer<QueueSettingsExpert>
		{
			public bool Equals(QueueSettingsExpert x, QueueSettingsExpert y)
			{
				if (x == null || y == null)
				{
					return false;
				}
				return x.id == y.id;
			}

			public int GetHashCode(QueueSettingsExpert obj)
			{
				return obj.id;
			}
		}
	}
}
