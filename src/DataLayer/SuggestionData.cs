using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using Chime.Enums;
using DataLayer.Data;
using DataLayer.DTOs;
using log4net;
using Suggestion = DataLayer.Data.Suggestion;

namespace DataLayer
{
	public abstract class SuggestionData
	{
		/// <summary>
		/// The instance is built on first access, and _dataSourceType is read only at that moment;
		/// changing it later does not rebuild the instance.
		/// </summary>
		public static ISuggestionData Instance => Lazy.Value;
		
		private static DataSourceType _dataSourceType = DataSourceType.SQL;

		private static readonly Lazy<ISuggestionData> Lazy = new Lazy<ISuggestionData>(
			() =>
			{
				switch (_dataSourceType)
				{
					case DataSourceType.SQL:
						return new SqlSuggestionData(() => new SqlDataContext());
					case DataSourceType.SQLite:
						// Lazy<T> in its default mode caches a factory exception, so every later
						// access to Instance rethrows it.
						throw new NotImplementedException("SQLite is not supported yet");
					case DataSourceType.InMemory:
						return new SqlSuggestionData(() => new InMemoryDataContext(new List<object>()));
					default:
						throw new NotSupportedException($"{nameof(SuggestionData)}.{nameof(_dataSourceType)} = {_dataSourceType.ToString()}");
				}
			});
		/// <summary>
		/// This works even if Instance was already built for SQL, because SetInMemoryDB checks
		/// _dataSourceType when it is called and then swaps the context factory.
		/// </summary>
		public static void TestInMemoryDataSource()
		{
			_dataSourceType = DataSourceType.InMemory;
			Lazy.Value.SetInMemoryDB(new List<object>());
		}

		/// <summary>
		/// Has effect only after TestInMemoryDataSource; otherwise SetInMemoryDB ignores the data.
		/// </summary>
		public static void PopulateDbForTests(List<object> data)
		{
			Lazy.Value.SetInMemoryDB(data);
		}

		private class SqlSuggestionData : ISuggestionData, ITestableData
		{
			/// <summary>
			/// Each call creates and disposes its own context, so no tracked entity outlives a
			/// single method.
			/// </summary>
			private Func<IDataContext> DB;

			public void SetInMemoryDB(List<object> data)
			{
				// For unit testing mock data context
				if (_dataSourceType == DataSourceType.InMemory)
				{
					DB = () => new InMemoryDataContext(data);
				}
			}

			protected internal SqlSuggestionData(Func<IDataContext> db)
			{
				DB = db;
			}

			public List<DTOs.Suggestion> GetAllQueueSuggestions(int queueId)
			{
				using (IDataContext context = DB())
				{
					// include votes from each suggestion
					IQueryable<Suggestion> suggestions = context.Repository<Suggestion>()
						.Include("SuggestionVotes")
						.InQueue(queueId)
						.Where(s => !s.IsArchived);
					// The list is materialized before the loop so the per-suggestion join lookups
					// do not run while this query is still being read. This costs one extra lookup
					// per suggestion, and if a suggestion has several joins, the first one
					// returned is used.
					var dtoSuggestions = suggestions.Select(s => new DTOs.Suggestion(null, s)).ToList();
					foreach (var suggestion in dtoSuggestions)
					{
						SuggestionBestMatchJoin bestMatchJoin = context.Repository<SuggestionBestMatchJoin>().FirstOrDefault(sbmj => sbmj.SuggestionID == suggestion.SuggestionId);
						if (bestMatchJoin != null)
						{
							suggestion.BestMatchId = bestMatchJoin.QueueBestMatchJoin.BestMatchID;
						}
					}
					return dtoSuggestions;
				}
			}

			/// <summary>
			/// Only unarchived suggestions joined to the given tag in this queue; each DTO carries
			/// the requested tag's ID.
			/// </summary>
			public List<DTOs.Suggestion> GetQueueSuggestionsForBestMatchTag(int queueId, int bestMatchId)
			{
				using (IDataContext context = DB())
				{
					var suggestionBestMatchJoins = context.Repository<SuggestionBestMatchJoin>()
						.Include("SuggestionVotes")
						.Include("QueueBestMatchJoin")
						.InQueue(queueId)
						.ForBestMatchTag(bestMatchId)
						.Where(sbmj => !sbmj.Suggestion.IsArchived);
					return suggestionBestMatchJoins.Select(sbmj => new DTOs.Suggestion(sbmj.QueueBestMatchJoin.BestMatchID, sbmj.Suggestion)).ToList();
				}
			}

			public List<DTOs.Suggestion> GetUnTaggedQueueSuggestions(int queueId)
			{
				using (IDataContext context = DB())
				{
					IQueryable<Suggestion> suggestions = context.Repository<Suggestion>()
						.InQueue(queueId)
						.WithoutBestMatchTag()
						.Where(s => !s.IsArchived);
					return suggestions.Select(s => new DTOs.Suggestion(null, s)).ToList();
				}
			}

			/// <summary>
			/// Archived suggestions come back untagged (null), since archiving deletes the tag
			/// join.
			/// </summary>
			public List<DTOs.Suggestion> GetArchivedSuggestions(int queueId)
			{
				using (IDataContext context = DB())
				{
					IQueryable<Suggestion> suggestions = context.Repository<Suggestion>()
						.InQueue(queueId)
						.Where(s => s.IsArchived);
					return suggestions.Select(s => new DTOs.Suggestion(null, s)).ToList();
				}
			}
			
			public DTOs.Suggestion CreateSuggestion(DTOs.Suggestion suggestion)
			{
				if (suggestion == null)
				{
					throw new ArgumentNullException(nameof(suggestion));
				}
				// Name, Description and ExternalLink must be non-null here, because their Length
				// is read directly.
				if (suggestion.Name.Length > 50)
				{
					throw new ArgumentException("Suggestion Name field exceeds 50 characters");
				}
				if (suggestion.Description.Length > 250)
				{
					throw new ArgumentException("Suggestion Description field exceeds 250 characters");
				}
				if (suggestion.ExternalLink.Length > 500)
				{
					throw new ArgumentException("Suggestion External Link field exceeds 500 characters");
				}
				// Replace a bad best match id with null
				if (suggestion.BestMatchId < 1)
				{
					suggestion.BestMatchId = null;
				}
				// Reading the highest priority and inserting must not interleave, or two creates
				// could get the same priority. The static lock serializes them only within this
				// process.
				lock (PriorityLock)
				{
					using (IDataContext context = DB())
					{
						// Determine the priority the suggestion will be given
						int priority = -1;
						if (suggestion.BestMatchId.HasValue)
						{
							int bestMatchId = suggestion.BestMatchId.Value;
							// The new suggestion goes to the end of its tag's list: if the highest
							// priority there is 4, it gets 5; if the list is empty, it gets 1.
							priority = (context.Repository<Suggestion>()
								.Join(context.Repository<SuggestionBestMatchJoin>().ForBestMatchTag(bestMatchId),
									s => s.SuggestionID,
									sbmj => sbmj.SuggestionID,
									(s, sbmj) => s)
								.HighestPriority(suggestion.QueueId)
								?? 0) + 1;
						}
						else
						{
							priority = (context.Repository<Suggestion>()
								.Include("SuggestionBestMatchJoins")
								.HighestPriorityUntagged(suggestion.QueueId)
								?? 0) + 1;
						}

						// Make sure the created by user exists
						Expert createdBy = context.Repository<Expert>().FirstOrDefault(e => e.ExpertID == suggestion.CreatedByUserId);
						// Checked before anything is inserted, so a bad creator ID writes nothing.
						if (createdBy == null)
						{
							throw new ArgumentException("Suggestion cannot be created. Suggestion cannot be associated with an Expert that does not exist. Expert table does not contain an entry for ID = " +
							                            $"{suggestion.CreatedByUserId}.");
						}

						// Create the data contract suggestion
						Suggestion dbSuggestion = new Suggestion
						{
							QueueID = suggestion.QueueId,
							Name = suggestion.Name,
							Description = suggestion.Description,
							ExternalLink = suggestion.ExternalLink,
							Priority = priority,
							SuggestionType = (int) suggestion.SuggestionType,
							LanguageID = suggestion.LanguageId,
							CreatedByUserID = suggestion.CreatedByUserId,
							Expert = createdBy,
							CreatedDate = DateTime.Now,
							IsArchived = false
						};
						context.Insert(dbSuggestion);

						// Create the best match join if one was provided
						if (suggestion.BestMatchId.HasValue)
						{
							// Find the queue best match join based on the provided queue id and best match id
							QueueBestMatchJoin queueBestMatchJoin = context.Repository<QueueBestMatchJoin>().FirstOrDefault(qbmj => qbmj.BestMatchID == suggestion.BestMatchId.Value && qbmj.QueueID == suggestion.QueueId);
							if (queueBestMatchJoin != null)
							{
								// Create the suggestion best match join
								SuggestionBestMatchJoin bestMatchJoin = new SuggestionBestMatchJoin
								{
									SuggestionID = dbSuggestion.SuggestionID,
									QueueBestMatchID = queueBestMatchJoin.ID,
									Suggestion = dbSuggestion,
									QueueBestMatchJoin = queueBestMatchJoin
								};
								context.Insert(bestMatchJoin);
							}
							else
							{
								// Throwing before SubmitChanges means the suggestion inserted
								// above is never saved.
								throw new ArgumentException("Suggestion cannot be created. Suggestion cannot be associated with a Best Match ID that does not exist. QueueBestMatchJoin table does not contain an entry for BestMatchID = " +
								                             $"{suggestion.BestMatchId} and Queue ID = {suggestion.QueueId}");
							}							
						}
					
						context.SubmitChanges();

						// Return back the final suggestion
						return new DTOs.Suggestion(suggestion.BestMatchId ?? -1, dbSuggestion);
					}
				}
			}
			
			// Doesn't change the priority of the suggestion but does
			// update best match tag if it had changed
			public void UpdateSuggestionDetails(DTOs.Suggestion suggestion)
			{
				using (IDataContext context = DB())
				{
					Suggestion dbSuggestion =  context.Repository<Suggestion>().FirstOrDefault(s => s.SuggestionID == suggestion.SuggestionId);
					if (dbSuggestion == null)
					{
						throw new ArgumentException($"No matching Suggestion was found in database. Unable to update SuggestionId = {suggestion.SuggestionId}");
					}

					if (dbSuggestion.IsArchived)
					{
						throw new ArgumentException($"Cannot update an archived Suggestion. SuggestionId = {suggestion.SuggestionId}");
					}

					// Priority is kept unless the tag changes. Keeping the same tag, or staying
					// untagged, leaves it where it is.
					int priority = dbSuggestion.Priority;

					bool resetPriority = false;
					if (suggestion.BestMatchId.HasValue)
					{
						SuggestionBestMatchJoin bestMatch = dbSuggestion.SuggestionBestMatchJoins.AsQueryable().ForBestMatchTagAndQueue(suggestion.BestMatchId.Value, suggestion.QueueId).ForSuggestion(suggestion.SuggestionId).FirstOrDefault();
						if (bestMatch == null)
						{
							resetPriority = true;
						}
					}
					else
					{
						if (dbSuggestion.SuggestionBestMatchJoins.Any())
						{
							resetPriority = true;
						}
					}

					if (resetPriority)
					{
						// This value is for moving to untagged: end of the untagged list. It is
						// replaced below when a new tag is given.
						priority =
							(context.Repository<Suggestion>()
								.InQueue(suggestion.QueueId)
								.WithoutBestMatchTag()
								.HighestPriority(suggestion.QueueId) ?? 0) + 1;

						if (dbSuggestion.SuggestionBestMatchJoins.Any())
						{
							// Only the first join is removed, so a suggestion is expected to carry
							// at most one.
							SuggestionBestMatchJoin oldBestMatchJoin = dbSuggestion.SuggestionBestMatchJoins.FirstOrDefault();
							context.Delete(oldBestMatchJoin);
							// Also removed from the tracked collection, so the entity matches the
							// pending delete.
							dbSuggestion.SuggestionBestMatchJoins.Remove(oldBestMatchJoin);
						}

						if (suggestion.BestMatchId.HasValue)
						{
							// The tag must already be set up for this queue; a null result would
							// make the ID access below throw.
							QueueBestMatchJoin queueBestMatchJoin = context.Repository<QueueBestMatchJoin>().ForQueueAndBestMatchTag(suggestion.QueueId, suggestion.BestMatchId.Value).FirstOrDefault();

							// This goes to the end of the new tag's list. The suggestion's own new
							// join is not saved yet, so it is not counted.
							priority = (
								context.Repository<SuggestionBestMatchJoin>()
									.ForQueueBestMatchJoin(queueBestMatchJoin.ID)
									.JoinSuggestions(context.Repository<Suggestion>())
									.HighestPriority(suggestion.QueueId) ?? 0) + 1;
							SuggestionBestMatchJoin newBestMatchJoin = new SuggestionBestMatchJoin
							{
								SuggestionID = dbSuggestion.SuggestionID,
								QueueBestMatchID = queueBestMatchJoin.ID,
								Suggestion = dbSuggestion,
								QueueBestMatchJoin = queueBestMatchJoin
							};
							context.Insert(newBestMatchJoin);
						}

					}
					dbSuggestion.Name = suggestion.Name;
					dbSuggestion.Description = suggestion.Description;
					dbSuggestion.ExternalLink = suggestion.ExternalLink;
					dbSuggestion.SuggestionType = (int) suggestion.SuggestionType;
					dbSuggestion.LanguageID = suggestion.LanguageId;
					dbSuggestion.Priority = priority;

					context.SubmitChanges();
				}
			}

			/* Two types of best match assignments are supported for suggestions
			 *
			 * 1. Queues will have the ability to assign best matches per suggestion. Each suggestion will then
			 * be added to a prioritized list of suggestions for that particular best match and language combination.
			 *
			 * This model is to be used on the same page that delineates all the suggestions for a best match
			 * which will allow the queue manager to order them to strictly their company's preference.
			 *
			 * 2. Suggestions for a best match and language combination are determined by finding the highest priority
			 * for the best match and language combination and incrementing by one. New suggestions with the best match and language
			 * combination will receive the new highest priority.
			 *
			 * */
			public void UpdateSuggestionsPriorities(int queueId, int? bestMatchId, SuggestionPriorityModel model)
			{
				if (model == null)
				{
					throw new ArgumentNullException(nameof(model));
				}

				lock (PriorityLock)
				{
					using (IDataContext context = DB())
					{
						// Except ignores duplicates, so a repeated ID passes the check, and its
						// last entry wins when applied.
						var suggestionIdsToBeUpdated = model.SuggestionPriority.Select(s => s.SuggestionId).ToList();
						if (bestMatchId.HasValue)
						{
							var suggestionIdsForBestMatch = context.Repository<SuggestionBestMatchJoin>()
								.ForBestMatchTagAndQueue(bestMatchId.Value, queueId)
								.Select(sbmj => sbmj.SuggestionID)
								.ToList();
							// Suggestions not attached to the best match
							var notInBestMatch = suggestionIdsForBestMatch.Except(suggestionIdsToBeUpdated).ToList();
							// Suggestion that shouldn't be attached to the best match
							var shouldntBeInBestMatch = suggestionIdsToBeUpdated.Except(suggestionIdsForBestMatch).ToList();
							if (notInBestMatch.Any() || shouldntBeInBestMatch.Any())
							{
								StringBuilder error = new StringBuilder(
									$"Unable to update Suggestion priorities. Model does not perfectly match all the suggestions in the database for Best Match ID = {bestMatchId.Value}. ");
								if (notInBestMatch.Any())
								{
									// Aggregate prepends each item, so IDs 1, 2, 3 are listed as
									// "3, 2, 1". It throws on an empty sequence, which the Any
									// guard prevents.
									var missingSuggestions = notInBestMatch.Select(x => x.ToString()).Aggregate((workingsentence, next) => next + ", " + workingsentence);
									error.AppendFormat("The following are missing from the model to update: Suggestion IDs = {0}. ", missingSuggestions);
								}
								if (shouldntBeInBestMatch.Any())
								{
									var shouldNotBeInBestMatch = shouldntBeInBestMatch.Select(x => x.ToString()).Aggregate((workingsentence, next) => next + ", " + workingsentence);
									error.AppendFormat(
										"The following are present in the model to update but shouldn't be: Suggestion IDs = {0}. ", shouldNotBeInBestMatch);
								}
								throw new ArgumentException(error.ToString());
							}
						}
						else
						{
							var notAssignedSuggestions = context.Repository<Suggestion>().Include("SuggestionBestMatchJoins").InQueue(queueId).WithoutBestMatchTag().UnArchived().Select(s => s.SuggestionID).ToList();
							var unAssignedNotInModel = notAssignedSuggestions.Except(suggestionIdsToBeUpdated).ToList();
							var shouldntBeUnassigned = suggestionIdsToBeUpdated.Except(notAssignedSuggestions).ToList();
							if (shouldntBeUnassigned.Any() || unAssignedNotInModel.Any())
							{
								StringBuilder error = new StringBuilder(
									$"Unable to update Suggestion priorities. Model does not perfectly match all the suggestions without a best match tag association with Queue ID = {queueId}. ");
								if (unAssignedNotInModel.Any())
								{
									var missingSuggestions = unAssignedNotInModel.Select(x => x.ToString()).Aggregate((workingsentence, next) => next + ", " + workingsentence);
									error.AppendFormat("The following Suggestion ID's are missing from the model to update: {0}. ", missingSuggestions);
								}
								if (shouldntBeUnassigned.Any())
								{
									var shouldNotBeUnassigned = shouldntBeUnassigned.Select(x => x.ToString()).Aggregate((workingsentence, next) => next + ", " + workingsentence);
									error.AppendFormat(
										"The following Suggestion IDs are present in the model to update but shouldn't be: {0}. ", shouldNotBeUnassigned);
								}
								throw new ArgumentException(error.ToString());
							}
						}

						// All set checks run before any priority changes, so a mismatch leaves the
						// database untouched.
						UpdateSuggestionsPrioritiesInternal(context.Repository<Suggestion>(), model);
						
						context.SubmitChanges();
					}
				}
			}

			// For best match tagged suggestions requires to reassigned everything in queue
			// Easier to reassign priority of objects not tagged with a best match when affected suggestions have been tagged with a best match.
			// The best match tagged objects are already sorted.
			private void UpdateSuggestionsPrioritiesInternal(IQueryable<Suggestion> suggestions, SuggestionPriorityModel model)
			{
				foreach (DTOs.Suggestion suggestion in model.SuggestionPriority)
				{
					int suggestionId = suggestion.SuggestionId;
					int priority = suggestion.Priority;

						Suggestion dbSuggestion =
							suggestions.FirstOrDefault(s => s.SuggestionID == suggestionId);

						if (dbSuggestion == null)
						{
							throw new ArgumentException($"No matching Suggestion was found in database. Unable to update SuggestionId = {suggestionId}");
						}

						if (dbSuggestion.IsArchived)
						{
							throw new ArgumentException($"Cannot update priority for an archived Suggestion. SuggestionId = {suggestionId}");
						}

						dbSuggestion.Priority = priority;
				}
			}
			
			// This is entirely a best match tag suggestion operation. When a suggestion is archived, it is removed from the best match list it is attached to
			// if it is attached to any suggestions.
			//
			// In both cases of best match tagged or with out, the priority list of the suggestions that used to be higher in priority than the one being
			// archived will be adjusted to account for the removed suggestion being archived. This allows for the un-archive operation to be very simple
			// re. just take the max priority of all non-archived suggestions in the queue and increment by +1 and set archived to false.
			public void ArchiveSuggestion(int suggestionId)
			{
				// Closes the gap left by the archived suggestion: with priorities 1, 2, 3, 4,
				// archiving 2 turns 3 and 4 into 2 and 3. Lower ones are written back unchanged.
				lock (PriorityLock)
				{
					using (IDataContext context = DB())
					{
						var dbSuggestion = context.Repository<Suggestion>().FirstOrDefault(s => s.SuggestionID == suggestionId);
						if (dbSuggestion == null)
						{
							throw new ArgumentException("Unable to archive Suggestion. Suggestion does not exist in the database. " +
							                            $"SuggestionID = {suggestionId}");
						}
						
						// priority fix up
						List<DTOs.Suggestion> fixupList = new List<DTOs.Suggestion>();
						int? bestMatchId = null;
						
						// Remove the suggestion from its best match list and adjust priorities of the suggestions that used to be higher
						// assuming it has a best match assigned
						SuggestionBestMatchJoin suggestionBestMatchJoin = context.Repository<SuggestionBestMatchJoin>().ForSuggestion(dbSuggestion.SuggestionID).FirstOrDefault();
						IEnumerable<Suggestion> suggestions;
						if (suggestionBestMatchJoin != null)
						{
							// get the best match Id for use later
							var queueBestMatchJoinID = suggestionBestMatchJoin.QueueBestMatchID;
							// The join's QueueBestMatchJoin row must exist, or BestMatchID is read
							// from null.
							bestMatchId = context.Repository<QueueBestMatchJoin>().FirstOrDefault(qbmj => qbmj.ID == queueBestMatchJoinID)
								.BestMatchID;

							suggestions = context.Repository<SuggestionBestMatchJoin>()
								.ForQueueBestMatchJoin(queueBestMatchJoinID)
								.JoinSuggestions(context.Repository<Suggestion>())
								.NotThisSuggestion(dbSuggestion);

							// remove archived suggestion from best match relationship
							context.Delete(suggestionBestMatchJoin);
						}
						else
						{
							suggestions = context.Repository<Suggestion>()
								.InQueue(dbSuggestion.QueueID)
								.WithoutBestMatchTag()
								.UnArchived()
								.NotThisSuggestion(dbSuggestion).ToList();
						}

						if (suggestions.Any())
						{
							// The archived suggestion keeps its old Priority value;
							// UnArchiveSuggestion overwrites it.
							foreach (Suggestion suggestion in suggestions.Where(s => s.Priority < dbSuggestion.Priority))
							{
								fixupList.Add(new DTOs.Suggestion(bestMatchId, suggestion));
							}

							foreach (Suggestion suggestion in suggestions.Where(s => s.Priority > dbSuggestion.Priority))
							{
								suggestion.Priority -= 1;
								fixupList.Add(new DTOs.Suggestion(bestMatchId, suggestion));
							}
							
							// Call the internal update with special suggestions list
							UpdateSuggestionsPrioritiesInternal(context.Repository<Suggestion>(),
								new SuggestionPriorityModel(fixupList));
						}

						// update the status of the suggestion
						dbSuggestion.IsArchived = true;

						context.SubmitChanges();
					}
				}
			}

			// The archived suggestion will have lost its best match relationship so new suggestions created afterwards
			// will have priority after the suggestions that were already not tagged with a best match.
			public DTOs.Suggestion UnArchiveSuggestion(int suggestionId)
			{
				using (IDataContext context = DB())
				{
					Suggestion dbSuggestion =
						context.Repository<Suggestion>().FirstOrDefault(s => s.SuggestionID == suggestionId);

					if (dbSuggestion == null)
					{
						throw new ArgumentException("Unable to un-archive Suggestion. Suggestion does not exist in the database. " +
						                            $"SuggestionID = {suggestionId}");
					}
					
					lock (PriorityLock)
					{

						// The un-archived suggestion goes to the end of the untagged list: if the
						// highest is 6, it gets 7; if there are none, it gets 1.
						int? priority = context.Repository<Suggestion>().HighestPriorityUntagged(dbSuggestion.QueueID) ?? 0;
						dbSuggestion.IsArchived = false;
						dbSuggestion.Priority = priority.Value + 1;

						context.SubmitChanges();

						return new DTOs.Suggestion(null, dbSuggestion);
					}
				}
			}

			public void UpVoteSuggestion(int suggestionId)
			{
				using (IDataContext context = DB())
				{
					Suggestion dbSuggestion = context.Repository<Suggestion>().FirstOrDefault(s => s.SuggestionID == suggestionId);
					if (dbSuggestion == null)
					{
						throw new ArgumentException($"Unable to up-vote suggestion. Suggestion does not exist in the database. Suggestion ID = {suggestionId}");	
					}
					
					// Each call adds a new vote row; repeated votes are not merged. VoteDate is
					// local time.
					SuggestionVote vote = new SuggestionVote
					{
						SuggestionID = suggestionId,
						Suggestion = dbSuggestion,
						VoteDate = DateTime.Now,
						IsUpVote = true
					};

					context.Insert(vote);
					context.SubmitChanges();
				}
			}

			public void DownVoteSuggestion(int suggestionId)
			{
				using (IDataContext context = DB())
				{
					Suggestion dbSuggestion = context.Repository<Suggestion>().FirstOrDefault(s => s.SuggestionID == suggestionId);
					if (dbSuggestion == null)
					{
						throw new ArgumentException($"Unable to down-vote suggestion. Suggestion does not exist in the database. Suggestion ID = {suggestionId}");	
					}
					
					SuggestionVote vote = new SuggestionVote
					{
						SuggestionID = suggestionId,
						Suggestion = dbSuggestion,
						VoteDate = DateTime.Now,
						IsUpVote = false
					};

					context.Insert(vote);
					context.SubmitChanges();
				}
			}

			public List<DTOs.SuggestionType> GetSuggestionTypes()
			{
				// One entry per enum value, labelled with the enum name.
				return Enum.GetValues(typeof(Chime.Enums.SuggestionType)).Cast<Chime.Enums.SuggestionType>().Select(e => new DTOs.SuggestionType((int)e, e.ToString())).ToList();
			}

			public int GetSuggestionQueueId(int suggestionId)
			{
				using (IDataContext context = DB())
				{
					var suggestion = context.Repository<Suggestion>().FirstOrDefault(s => s.SuggestionID == suggestionId);
					if (suggestion == null)
						throw new ArgumentException("No suggestion with id " + suggestionId, "suggestionId");
					
					return suggestion.QueueID;
				}
			}

			private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
			/// <summary>
			/// Static, so it is shared by every instance in the process; it does not coordinate
			/// across processes.
			/// </summary>
			private static readonly object PriorityLock = new object();
		}
	}
}
