/*
 * Provides one process-wide IBestMatchData instance. The instance chooses its data context once,
 * on the first use of Instance, from a static source flag. Its nested implementation reads and
 * changes best match skill tags, links them to experts and queues, and runs keyword searches over
 * public queues. Each operation opens a fresh IDataContext from a stored factory, works on its
 * repositories and disposes it; an operation that writes calls SubmitChanges once at the end.
 * Queue tag sort orders stay in sequence because removal shifts later tags down and a new tag goes
 * after the highest order. Tests switch to in-memory data by setting the flag and then swapping
 * the factory, so TestInMemoryDataSource must run before PopulateDbForTests.
 */
using DataLayer.Data;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace DataLayer
{
    /// <summary>
    /// Never instantiated; it only holds the static singleton and the private implementation class
    /// nested inside it, which reads the private static flag directly.
    /// </summary>
    public abstract class BestMatchData
    {

        /// <summary>
        /// Read by the Lazy factory only once, at the first Instance access. Changing it later does
        /// not replace the instance, but it still decides whether SetInMemoryDB takes effect.
        /// </summary>
        private static DataSourceType _dataSourceType = DataSourceType.SQL;

        /// <summary>
        /// Lazy&lt;T&gt; built from a factory uses its default thread-safe mode. The factory runs
        /// only once even under concurrent first access, and any exception it throws, such as the
        /// SQLite one, is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<IBestMatchData> Lazy =
          new Lazy<IBestMatchData>(() =>
          {
              // Change _dataSourceType to set the global source and shape of the data
              switch (_dataSourceType)
              {
                  case DataSourceType.SQL:
                      // A factory is stored rather than a context, so each operation creates and
                      // disposes its own SqlDataContext.
                      return new SqlBestMatchData(() => new SqlDataContext());

                  case DataSourceType.SQLite:
                      throw new NotImplementedException("SQLite is not supported yet");

                  case DataSourceType.InMemory:
                      // The in-memory path uses the same implementation class and differs only in
                      // the context factory, which starts over an empty list.
                      return new SqlBestMatchData(() => new InMemoryDataContext(new List<object>()));

                  default:
                      throw new NotSupportedException("BestMatchData._dataSourceType = " + _dataSourceType);
              }
          });

        /// <summary>
        /// The first read triggers the factory above; every later read returns the same object.
        /// </summary>
        public static IBestMatchData Instance => Lazy.Value;


        /// <summary>
        /// Used only for tests.
        /// </summary>
        public static void TestInMemoryDataSource()
        {
            // The flag must be set before SetInMemoryDB runs, because SetInMemoryDB does nothing
            // unless the flag is InMemory. If Instance was already built for SQL, this call still
            // redirects it to in-memory data.
            _dataSourceType = DataSourceType.InMemory;
            Lazy.Value.SetInMemoryDB(new List<object>());
        }

        /// <summary>
        /// Used for tests. Populates the in-memory database with provided data.
        /// </summary>
        /// <param name="data"></param>
        public static void PopulateDbForTests(List<object> data)
        {
            // Has no effect unless the flag is already InMemory, as after TestInMemoryDataSource.
            // The given list object is handed to every context created afterwards.
            Lazy.Value.SetInMemoryDB(data);
        }


        // SQL Server data
        private class SqlBestMatchData : IBestMatchData, ITestableData
        {
            /// <summary>
            /// Invoked once per operation to open a new context; only SetInMemoryDB replaces it.
            /// </summary>
            private Func<IDataContext> DB;

            public void SetInMemoryDB(List<object> data)
            {
                // Checks the shared static flag, not the current factory, so an instance built for
                // SQL can still be switched once the flag is InMemory.
                if (_dataSourceType == DataSourceType.InMemory)
                {
                    // Every later context wraps this same list object.
                    DB = () => new InMemoryDataContext(data);
                }
            }

            protected internal SqlBestMatchData(Func<IDataContext> db)
            {
                DB = db;
            }

            public List<DTOs.SkillTag> GetAllSkills()
            {
                // Maps each BestMatch row to a SkillTag; an empty table gives an empty list.
                using (var dataContext = DB())
                {
                    return dataContext.Repository<BestMatch>()
                        .Select(tag => new DTOs.SkillTag(tag))
                        .ToList();
                }
            }

            public List<DTOs.SkillTag> GetSkillTagsForUser(int expertID)
            {
                using (var dataContext = DB())
                {
                    // Include eager-loads each join's BestMatch so the projection can read it. An
                    // expert with no tags, or an unknown expert ID, yields an empty list rather
                    // than an error.
                    return dataContext.Repository<BestMatchJoin>()
                        .Include(nameof(BestMatchJoin.BestMatch))
                        .Where(bmj => bmj.ExpertID == expertID)
                        .Select(bmj => new DTOs.SkillTag(bmj.BestMatch))
                        .ToList();
                }
            }

            public bool TryAddTagToUser(int expertID, int tagID)
            {
                using (var dataContext =  DB())
                {
                    // The tag is looked up before the expert, so when both IDs are unknown the
                    // exception names the tag.
                    var tag = dataContext.Repository<BestMatch>().FirstOrDefault(t => t.BestMatchID == tagID);
                    if (tag == null)
                    {
                        throw new ArgumentException(
                            "Unable to add Best Match tag to User. No BestMatch tags exist with ID = " + tagID + ". ");
                    }
                    var expert = dataContext.Repository<Expert>().FirstOrDefault(e => e.ExpertID == expertID);
                    if (expert == null)
                    {
                        throw new ArgumentException(
                            "Unable to add Best Match tag to User. No Experts exist with ID = " + expertID + ". ");
                    }

                    var existingTagInDB = dataContext.Repository<BestMatchJoin>()
                        .Any(m => m.ExpertID == expert.ExpertID && m.BestMatchID == tag.BestMatchID);

                    // A link that already exists is reported by returning false rather than
                    // throwing, and nothing is written.
                    if (existingTagInDB)
                        return false; // User already had tag

                    // The new join gets both the foreign key IDs and the navigation objects loaded
                    // above.
                    var join = new BestMatchJoin
                    {
                        ExpertID = expertID,
                        Expert = expert,
                        BestMatch = tag,
                        BestMatchID = tagID
                    };

                    dataContext.Insert(join);

                    dataContext.SubmitChanges();

                    return true;
                }
            }

            public void RemoveTagFromUser(int expertID, int tagID)
            {
                using (var dataContext = DB())
                {
                    // Only the first matching link is removed. A missing link throws, unlike
                    // TryAddTagToUser, which returns false for a duplicate.
                    var expertTags = dataContext.Repository<BestMatchJoin>()
                        .FirstOrDefault(t => t.ExpertID == expertID && t.BestMatchID == tagID);
                    if (expertTags != null)
                    {
                        dataContext.Delete(expertTags);
                        dataContext.SubmitChanges();
                    }
                    else
                        throw new ArgumentException("No matching tag found for Expert ID = " + expertID);
                }
            }

            public List<DTOs.SkillTag> CreateTag(string tagText, string icon)
            {
                using (var dataContext = DB())
                {
                    #region Throw If Invalid
                    // The duplicate check runs before the blank check. If empty text matches an
                    // existing empty tag, the call throws InvalidOperationException rather than
                    // ArgumentException.
                    if (dataContext.Repository<BestMatch>().Any(t => t.Text == tagText))
                    {
                        throw new InvalidOperationException("Best Match Tag already exists, text = " + tagText);
                    }

                    if (string.IsNullOrWhiteSpace(tagText))
                    {
                        throw new ArgumentException("Best Match Tag cannot be an empty string", nameof(tagText));
                    }
                    #endregion

                    var newTag = new BestMatch
                    {
                        Text = tagText,
                        Icon = icon
                    };

                    dataContext.Insert(newTag);

                    dataContext.SubmitChanges();


                    // Returns a one-element list holding the tag just saved.
                    return new List<DTOs.SkillTag>
                    {
                        new DTOs.SkillTag(newTag),
                    };
                }
            }

            public void SetIcon(int tagId, string icon)
            {
                using (var dataContext = DB())
                {
                    // An unknown ID throws before anything changes.
                    var existingTag = dataContext.Repository<BestMatch>()
                        .FirstOrDefault(t => t.BestMatchID == tagId);
                    if (existingTag == null)
                    {
                        throw new ArgumentException("No Best Match Tag with ID = " + tagId, nameof(tagId));
                    }
                    // The loaded entity is edited in place with no Insert or Update call. The
                    // change is saved only because SubmitChanges persists changes to entities the
                    // context has returned.
                    existingTag.Icon = icon;

                    dataContext.SubmitChanges();
                }
            }

            public void DeleteTag(int tagId)
            {
                // Takes SortingOrderLock because deleting a tag rewrites sort orders in every
                // queue that uses it.
                lock (SortingOrderLock)
                {
                    using (var dataContext = DB())
                    {
                        var tag = dataContext.Repository<BestMatch>()
                            .FirstOrDefault(t => t.BestMatchID == tagId);


                        if (tag == null)
                        {
                            throw new ArgumentException(
                                "Best Match Tag does not exist, database does not contain BestMatchID = " + tagId, nameof(tagId));
                        }

                        /*
                        Set the queue sorting orders for all QueueBestMatchJoins containing the targeted tag for deletion
                        1. Get all QueueBestMatchJoins broken into group by queues
                        2. Get the sorting order of the tag to be deleted in each queue
                        3. Set sorting orders of all remaining tags to account for the tag to be deleted
                        */
                        ReorderQueueRoutingTags_AroundTagBeingRemoved(dataContext.Repository<QueueBestMatchJoin>(), tagId);

                        // Suggestion links reach the tag through their QueueBestMatchJoin. The
                        // single SubmitChanges at the end saves the sort order shifts made by the
                        // reorder call above and all the deletes below together.
                        var suggestionAssignmentsForBestMatchTag = dataContext.Repository<SuggestionBestMatchJoin>()
                            .Where(sbmj => sbmj.QueueBestMatchJoin.BestMatchID == tag.BestMatchID);

                        if (suggestionAssignmentsForBestMatchTag.Any())
                        {
                            // ToList copies the matches first, so deleting does not alter the
                            // sequence being enumerated.
                            foreach (var assignment in suggestionAssignmentsForBestMatchTag.ToList())
                            {
                                dataContext.Delete(assignment);
                            }
                        }

                        dataContext.Delete(tag);

                        // Delete both the Expert and Queue best match Joins with this tag, as the tag no longer exists to be joined.
                        dataContext.DeleteAll(tag.BestMatchJoins.AsQueryable());
                        // Both the expert links and the queue links are read from the loaded tag's
                        // collections, so every join pointing at the tag is removed with it.
                        dataContext.DeleteAll(tag.QueueBestMatchJoins.AsQueryable());

                        dataContext.SubmitChanges();
                    }
                }
            }

            /// <summary>
            /// Ensure sequential sorting order for the remaining tags joined to the given queues
            /// </summary>
            /// <param name="queueBestMatchJoins">All QueueBestMatchJoin objects that contain the tag being removed</param>
            /// <param name="tagIdBeingRemoved">The best match tag ID that will be deleted and is joined to queueBestMatchJoins via a QueueBestMatchJoin</param>
            private void ReorderQueueRoutingTags_AroundTagBeingRemoved(IQueryable<QueueBestMatchJoin> queueBestMatchJoins,
                int tagIdBeingRemoved)
            {
                // Handle updating sorting orders for remaining tags to account for the deleted tag
                // First process the queues containing the BestMatch tag being deleted. 
                var tagJoinsForTagBeingRemoved = QueueBestMatchJoinsFilters.ForBestMatchTag(queueBestMatchJoins, tagIdBeingRemoved);

                // When no queue uses the tag, nothing is changed.
                if (tagJoinsForTagBeingRemoved.Any())
                {
                    // Produces one group per queue that holds the tag. Every join in a group is
                    // for the tag being removed, so the first join supplies that tag's sort order.
                    var queuesContainingBestMatchTag = tagJoinsForTagBeingRemoved.GroupBy(qbmj => qbmj.QueueID);
                    foreach (var q in queuesContainingBestMatchTag)
                    {
                        // Example: a queue has A=1, B=2, C=3, D=4 and B is removed. The loop gives
                        // A=1, B=2, C=2, D=3. B keeps 2 because it is not greater than itself, and
                        // its join is deleted afterwards, leaving A, C, D at 1, 2, 3.
                        var sortingOrderOfTagBeingDeleted = q.FirstOrDefault().SortOrder;
                        // Keyed by BestMatchID, so Add throws ArgumentException if one queue holds
                        // two joins for the same tag.
                        var remainingTagSortingOrders = new Dictionary<int, int>();
                        int queueId = q.Key;
                        // Covers every join in the queue, including the one being removed.
                        var tagsForQueue = QueueBestMatchJoinsFilters.ForQueue(queueBestMatchJoins, queueId);
                        foreach (var tag in tagsForQueue)
                        {
                            if (tag.SortOrder > sortingOrderOfTagBeingDeleted)
                            {
                                remainingTagSortingOrders.Add(tag.BestMatchID, (tag.SortOrder - 1));
                            }
                            else
                            {
                                remainingTagSortingOrders.Add(tag.BestMatchID, tag.SortOrder);
                            }
                        }

                        SetQueueRoutingTagsSortingOrder(queueBestMatchJoins, queueId, remainingTagSortingOrders);
                    }
                }
            }

            /// <summary>
            /// Only changes SortOrder on the loaded joins and saves nothing. The caller must call
            /// SubmitChanges on the same context the queryable came from.
            /// </summary>
            private void SetQueueRoutingTagsSortingOrder(IQueryable<QueueBestMatchJoin> queueBestMatchJoins, int queueId, Dictionary<int, int> newSortingOrders)
            {
                foreach (var tagIdSortingOrderPair in newSortingOrders)
                {
                    var tagId = tagIdSortingOrderPair.Key;
                    var newSortingOrder = tagIdSortingOrderPair.Value;

                    var join = QueueBestMatchJoinsFilters.ForQueueAndBestMatchTag(queueBestMatchJoins, queueId, tagId).FirstOrDefault();

                    // A tag ID with no join in the queue throws, and pairs handled earlier in the
                    // loop have already been changed in memory.
                    if (join == null)
                    {
                        throw new ArgumentException("No matching Queue Best Match Join was found in database. " +
                                                    "Unable to update Queue Sorting Order for Best Match ID = " + tagId);
                    }

                    join.SortOrder = newSortingOrder;
                }
            }

            public List<DTOs.SkillTag> GetQueueRoutingTags(int queueId)
            {
                lock (SortingOrderLock)
                {
                    using (var dataContext = DB())
                    {
                        // An unknown queue throws, while a known queue with no tags returns an
                        // empty list. This method applies no ordering of its own, unlike
                        // GetAllQueueRoutingTags.
                        if (!dataContext.Repository<Queue>().Any(q => q.QueueID == queueId))
                        {
                            throw new ArgumentException("Invalid Queue ID = " + queueId);
                        }


                        return QueueBestMatchJoinsFilters.ForQueue(dataContext.Repository<QueueBestMatchJoin>(), queueId)
                            .Select(qbmj => new DTOs.SkillTag(qbmj.BestMatch, qbmj.SortOrder))
                            .ToList();
                    }
                }
            }

            public Dictionary<int, List<DTOs.SkillTag>> GetAllQueueRoutingTags()
            {
                lock (SortingOrderLock)
                {
                    using (var dataContext = DB())
                    {
                        // A queue appears as a key only if it has at least one tag, and each list
                        // is sorted by its queue sort order.
                        return dataContext.Repository<QueueBestMatchJoin>()
                            .GroupBy(qmbj => qmbj.QueueID)
                            .ToDictionary(
                                group => group.Key,
                                group => group.Select(tag => new DTOs.SkillTag(tag.BestMatch, tag.SortOrder))
                                    .OrderBy(t => t.QueueSortingOrder)
                                    .ToList()
                            );
                    }
                }
            }

            public bool TryAddTagToQueue(int queueId, int tagId)
            {
                lock (SortingOrderLock)
                {
                    using (var dataContext = DB())
                    {
                        #region Throw if database does not contain queue and queue best match tag, verify join doesn't already exist
                        // The queue is checked before the tag. An existing link returns false
                        // below without writing anything.
                        var queue = dataContext.Repository<Queue>().FirstOrDefault(q => q.QueueID == queueId);
                        if (queue == null)
                        {
                            throw new ArgumentException("Queue does not exist. Invalid Queue ID = " + queueId);
                        }

                        var tag = dataContext.Repository<BestMatch>().FirstOrDefault(t => t.BestMatchID == tagId);
                        if (tag == null)
                        {
                            throw new ArgumentException("Best Match Tag does not exist. Invalid Best Match Tag ID = " + tagId);
                        }

                        var existingTagInDB = dataContext.Repository<QueueBestMatchJoin>()
                            .Any(m => m.QueueID == queueId && m.BestMatchID == tagId);

                        if (existingTagInDB)
                            return false; // Tag was already present in database
                        #endregion

                        // A new tag goes after the queue's current highest order. A queue with no
                        // tags gives null, which is treated as 0, so its first tag gets 1; a
                        // highest order of 3 gives 4.
                        int? newSortingOrder = QueueBestMatchJoinsFilters.HighestSortOrder(dataContext.Repository<QueueBestMatchJoin>(), queueId);
                        if (!newSortingOrder.HasValue)
                        {
                            newSortingOrder = 0;
                        }
                        newSortingOrder = newSortingOrder + 1;

                        var join = new QueueBestMatchJoin
                        {
                            QueueID = queueId,
                            Queue = queue,
                            BestMatchID = tagId,
                            BestMatch = tag,
                            SortOrder = newSortingOrder.Value
                        };

                        dataContext.Insert(join);

                        dataContext.SubmitChanges();
                    }

                    // Reached after the context is disposed but still inside the lock. The false
                    // path returns earlier, from inside the using block.
                    return true;
                }
            }

            public void UpdateQueueRoutingTagsSortingOrder(int queueId, List<DTOs.SkillTag> routingTags)
            {
                if (routingTags == null)
                {
                    throw new ArgumentNullException(nameof(routingTags));
                }

                // Runs before the lock is taken or any context is opened.
                DTOs.Queue.RoutingSettings.CheckForDuplicateRoutingTags(routingTags); // Throws ArgumentException if duplicate routing tags present, preventing expensive DB call

                try
                {
                    lock (SortingOrderLock)
                    {
                        using (var dataContext = DB())
                        {
                            var routingTagIds = routingTags.Select(st => st.BestMatchID).ToList();
                            var allTagIdsInDatabase = QueueBestMatchJoinsFilters
                                .ForQueue(dataContext.Repository<QueueBestMatchJoin>(), queueId)
                                .Select(qbmj => qbmj.BestMatchID)
                                .ToList();

                            // The two set differences require the given tags to match the queue's
                            // joins exactly. For example, database {1,2,3} and given {2,3,4} leave
                            // 1 missing from the given tags and 4 missing from the database, and
                            // both are reported in one ArgumentException.
                            var tagIdsMissingFromRoutingTags = allTagIdsInDatabase.Except(routingTagIds).ToList();
                            var tagIdsMissingFromDatabase = routingTagIds.Except(allTagIdsInDatabase).ToList();
                            if (tagIdsMissingFromDatabase.Any() || tagIdsMissingFromRoutingTags.Any())
                            {
                                var errorMessage = new System.Text.StringBuilder("Unable to update sorting order for Queue routing tags. " +
                                    "Routing tags provided do not perfectly match all the routing tags in the database for Queue ID = " + queueId + ". ");

                                if (tagIdsMissingFromRoutingTags.Any())
                                {
                                    // Aggregate without a seed would throw on an empty list, which
                                    // the Any check rules out. Because next is placed before the
                                    // running text, IDs come out reversed: 5, 7, 9 becomes "9, 7,
                                    // 5".
                                    var tagsMissingFromRoutingTags = tagIdsMissingFromRoutingTags
                                        .Select(x => x.ToString())
                                        .Aggregate((workingsentence, next) => next + ", " + workingsentence);

                                    errorMessage.AppendFormat(
                                        "The following Best Match ID's are associated with the Queue in the database but are missing from the routing tags to update: {0}. ",
                                        tagsMissingFromRoutingTags);
                                }

                                if (tagIdsMissingFromDatabase.Any())
                                {
                                    var tagsMissingFromDatabase = tagIdsMissingFromDatabase
                                        .Select(x => x.ToString())
                                        .Aggregate((workingsentence, next) => next + ", " + workingsentence);

                                    errorMessage.AppendFormat(
                                        "The following Best Match ID's are not associated with the Queue in the database but are present in the model to update: {0}. ",
                                        tagsMissingFromDatabase);
                                }

                                throw new ArgumentException(errorMessage.ToString());
                            }

                            // The requested orders are applied as given; they are not checked here
                            // for gaps or repeated values.
                            var newSortingOrders = routingTags.ToDictionary(k => k.BestMatchID, v => v.QueueSortingOrder);

                            SetQueueRoutingTagsSortingOrder(dataContext.Repository<QueueBestMatchJoin>(), queueId, newSortingOrders);

                            dataContext.SubmitChanges();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Every exception, including the validation errors above, is logged and then
                    // rethrown with throw, which keeps the original stack trace.
                    Log.ErrorFormat("Exception {0}: {1}", e.Message, e);
                    throw;
                }
            }

            public void RemoveTagFromQueue(int queueId, int tagId)
            {
                lock (SortingOrderLock)
                {
                    using (var dataContext = DB())
                    {
                        var queueTags = dataContext.Repository<QueueBestMatchJoin>()
                            .FirstOrDefault(expertTags => expertTags.QueueID == queueId && expertTags.BestMatchID == tagId);
                        if (queueTags != null)
                        {
                            // Only this queue's joins are passed in, so sort orders shift in this
                            // queue alone.
                            ReorderQueueRoutingTags_AroundTagBeingRemoved(
                                QueueBestMatchJoinsFilters.ForQueue(dataContext.Repository<QueueBestMatchJoin>(), queueId), tagId);

                            // Suggestions tied to this tag in this queue are archived through
                            // SuggestionData.Instance, not through this context, before the join
                            // is deleted and the reorder is saved.
                            var suggestionAssignmentsForBestMatchTag = SuggestionBestMatchJoinFilters
                                .ForBestMatchTagAndQueue(dataContext.Repository<SuggestionBestMatchJoin>(), queueTags.BestMatchID, queueId);

                            foreach (var suggestionAssignment in suggestionAssignmentsForBestMatchTag)
                            {
                                SuggestionData.Instance.ArchiveSuggestion(suggestionAssignment.SuggestionID);
                            }

                            dataContext.Delete(queueTags);

                            dataContext.SubmitChanges();
                        }
                        else
                            throw new ArgumentException("No matching tag found for Queue ID = " + queueId + " and Best Match Tag ID = " + tagId + ". ");
                    }
                }
            }

            public List<DTOs.Dashboard.QueryQueueRoutingTag> QueryPublicQueueRoutingTagsLike(string queryKeywords)
            {
                var results = new List<DTOs.Dashboard.QueryQueueRoutingTag>();

                // Null or empty keywords return an empty list without opening a context.
                if (string.IsNullOrEmpty(queryKeywords))
                {
                    return results;
                }

                try
                {
                    using (var dataContext = DB())
                    {
                        var predicate = SearchHelper.MakeKeyWordPredicate<BestMatch>(queryKeywords);
                        var matchingBestMatchTags = dataContext.Repository<BestMatch>().Where(predicate).ToList();
                        var qbmjs = new List<QueueBestMatchJoin>();
                        foreach (var bestMatchTag in matchingBestMatchTags)
                        {
                            // Keeps only joins whose queue is published publicly. A tag used by
                            // several public queues gives one result per queue.
                            qbmjs.AddRange(bestMatchTag.QueueBestMatchJoins.Where(qbmj => qbmj.Queue.PublishedPublicly));
                        }

                        // Distinct drops repeated join objects before they are mapped to results.
                        results = qbmjs.Distinct()
                            .Select(qbmj => new DTOs.Dashboard.QueryQueueRoutingTag(qbmj)).ToList();

                        return results;
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and swallowed. Because results is replaced only on
                    // success, the caller receives an empty list.
                    Log.Error("Exception searching public queues for Best Match Tags with query string: " + queryKeywords, ex);
                }

                return results;
            }

            public List<DTOs.Dashboard.QueryQueueSuggestions> QueryPublicQueueSuggestionsLike(string queryKeywords)
            {
                var results = new List<DTOs.Dashboard.QueryQueueSuggestions>();

                if (string.IsNullOrEmpty(queryKeywords))
                {
                    return results;
                }

                try
                {
                    using (var dataContext = DB())
                    {
                        var predicate = SearchHelper.MakeKeyWordPredicate<Suggestion>(queryKeywords);
                        // Keeps only unarchived suggestions in publicly published queues. ToList
                        // loads them before the per-suggestion lookups below.
                        var suggestions = SuggestionFilters.UnArchived(dataContext.Repository<Suggestion>().Where(predicate))
                            .Where(s => s.Queue.PublishedPublicly)
                            .ToList();

                        foreach (var suggestion in suggestions)
                        {
                            var query = new DTOs.Dashboard.QueryQueueSuggestions(suggestion);
                            // Only the first suggestion-tag link is used; a suggestion with no
                            // link leaves BestMatchId unset.
                            var bestMatchTag = SuggestionBestMatchJoinFilters.ForSuggestion(dataContext.Repository<SuggestionBestMatchJoin>(), suggestion.SuggestionID).FirstOrDefault();
                            if (bestMatchTag != null)
                            {
                                query.BestMatchId = bestMatchTag.QueueBestMatchJoin.BestMatchID;
                            }
                            results.Add(query);
                        }

                        return results;
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the tag search, results grows one item at a time. After a logged
                    // error, the caller gets whatever suggestions were added before the failure.
                    Log.Error("Exception searching public queues for Suggestions with query string: " + queryKeywords, ex);
                }

                return results;
            }


            /// <summary>
            /// Initialized with the static fields, so the declaring type, and therefore the logger
            /// name, is SqlBestMatchData.
            /// </summary>
            private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

            /// <summary>
            /// Static, so all instances share it. It serializes queue sort order work only within
            /// this process; the expert-tag methods, CreateTag, SetIcon and the keyword searches do
            /// not take it.
            /// </summary>
            private static readonly object SortingOrderLock = new object();
        }
    }
}
