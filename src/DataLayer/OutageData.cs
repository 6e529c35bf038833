using DataLayer.Data;
using DataLayer.DTOs.Outage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{
    /// <summary>
    /// Contains all actions that seek, add or modify data related to queue outage.
    /// </summary>
    public abstract class OutageData
    {
        /// <summary>
        /// Provides singleton object references depending on the configured data source type.
        /// </summary>
        public static IOutageData Instance
        {
            get
            {
                // The instance is built on first access and then reused for the life of the
                // process.
                return Lazy.Value;
            }
        }

        /// <summary>
        /// The type of the data source <see cref="DataSourceType"/> for the outage data.
        /// </summary>
        private static DataSourceType _dataSourceType = DataSourceType.SQL;

        /// <summary>
        /// Provides with a singleton object of the interface <see cref="IOutageData"/> depending on the specified data source.
        /// </summary>
        private static readonly Lazy<IOutageData> Lazy =
            new Lazy<IOutageData>(() =>
            {
                // The data source type is read only once, when the first instance is created;
                // changing it afterwards has no effect.
                switch (_dataSourceType)
                {
                    case DataSourceType.SQL:
                        return new SqlOutageData();

                    default:
                        throw new NotSupportedException("AlertData._dataSourceType = " + _dataSourceType.ToString());
                }
            });

        protected OutageData()
        {
        }

        /// <summary>
        /// Contains all the methods for seek, add and modify data related to queue outage. The SQL version.
        /// </summary>
        private class SqlOutageData : IOutageData
        {
            /// <summary>
            /// Creates an outage on a queue for a fixed period of time or permanently until the outage is handled.
            /// </summary>
            /// <param name="model"></param>
            /// <param name="creatorUri"></param>
            /// <exception cref="ArgumentNullException"></exception>
            /// <exception cref="ArgumentException"></exception>
            public void CreateOutage(CreateOutageModel model, string creatorUri)
            {
                if (model == null)
                    throw new ArgumentNullException("model");

                using (var db = DataExtensions.GetContext())
                {
                    // Both lookups run before anything is inserted, so a missing queue or expert
                    // leaves the database unchanged.
                    var queue = db.GetQueue(model.queueID);
                    if (queue == null)
                        throw new ArgumentException("No queue with id " + model.queueID.ToString());

                    var creator = db.GetExpert(creatorUri);
                    if (creator == null)
                        throw new ArgumentException("No expert with uri " + creatorUri, "creatorUri");

                    // An unscheduled outage starts immediately; this overwrites any start time the
                    // caller supplied, on the caller's model as well.
                    if (!model.isScheduled)
                   {
                        model.outageStart = DateTime.UtcNow;

                    }

                    // A new outage is always active; a missing title or body is stored as an empty
                    // string.
                    var newOutage = new Data.Outage()
                    {
                        QueueID = model.queueID,
                        CreatorID = creator.ExpertID,
                        Title = model.title ?? "",
                        Body = model.body ?? "",
                        CreatedTime = DateTime.UtcNow,
                        isPlanned = model.isPlanned,
                        isScheduled = model.isScheduled,
                        isActive = true,
                        outageStart = model.outageStart,
                        outageStop = model.outageStop
                    };

                    db.Outages.InsertOnSubmit(newOutage);
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Gets a full list of outages for a queue, sorted by time of creation.
            /// </summary>
            /// <param name="queueId"></param>
            /// <returns></returns>
            public List<DTOs.QueueOutage> GetOutagesForQueue(int queueId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    // Sorting happens in memory after all matching rows are loaded, newest first.
                    return db.Outages.Where(o => o.QueueID == queueId)
                        .Select(o => new DTOs.QueueOutage(o))
                        .ToList()
                        .OrderByDescending(a => a.CreatedTime)
                        .ToList();
                }
            }

            /// <summary>
            /// Gets a full list of oulages, regardless of which queue they are on. Sorted by time of creation.
            /// </summary>
            /// <returns></returns>
            public List<DTOs.QueueOutage> GetAllOutages()
            {
                using (var db = DataExtensions.GetContext())
                {
                    // Includes every active outage plus planned ones whose stop time is already
                    // earlier than the current UTC time, even if those are inactive.
                    return db.Outages.Where(o => o.isActive || (o.isPlanned && o.outageStop < DateTime.UtcNow))
                        .Select(o => new DTOs.QueueOutage(o))
                        .ToList()
                        .OrderByDescending(a => a.CreatedTime)
                        .ToList();
                }
            }

            /// <summary>
            /// Marks an outage as resolved to inform the bot that the bot can resume its functions on the queue it was on.
            /// </summary>
            /// <param name="model"></param>
            public void MarkResolved(MarkOutageModel model)
            {
                using (var db = DataExtensions.GetContext())
                {
                    // Both the outage ID and queue ID must match; a mismatched pair or unknown
                    // outage does nothing and raises no error.
                    var outage = db.Outages.FirstOrDefault(o => o.OutageID == model.outageID && o.QueueID == model.queueID);
                    if (outage == null)
                        return;

                    outage.isActive = false;
                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Removes the outage from the database.
            /// </summary>
            /// <param name="outageID"></param>
            public void DeleteOutage(int outageID)
            {
                using (var db = DataExtensions.GetContext())
                {
                    // An unknown ID is ignored rather than treated as an error.
                    var outage = db.Outages.FirstOrDefault(o => o.OutageID == outageID);
                    if (outage != null)
                        db.Outages.DeleteOnSubmit(outage);

                    db.SubmitChanges();
                }
            }

            /// <summary>
            /// Removes a selection of outages.
            /// </summary>
            /// <param name="outages"></param>
            public void DeleteOutages(List<int> outages)
            {
                using (var db = DataExtensions.GetContext())
                {
                    // Each ID costs its own query; unknown IDs are skipped.
                    outages.ForEach(o =>
                    {
                        var dbOutage = db.Outages.FirstOrDefault(co => co.OutageID == o);
                        if (dbOutage != null)
                            db.Outages.DeleteOnSubmit(dbOutage);
                    });

                    // All deletions are submitted together in one call.
                    db.SubmitChanges();
                }

            }

            /// <summary>
            /// Gets a full list of active outages, sorted by time of creation.
            /// </summary>
            /// <param name="queueId"></param>
            /// <returns></returns>
            public List<DTOs.QueueOutage> GetActiveOutagesInQueue(int queueId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    // Resolved outages are excluded; the rest are returned newest first.
                    return db.Outages.Where(o => o.QueueID == queueId && o.isActive == true)
                                            .Select(o => new DTOs.QueueOutage(o))
                        .ToList()
                        .OrderByDescending(a => a.CreatedTime)
                        .ToList();
                }
            }


            /// <summary>
            /// Gets a single, specific outage by its ID.
            /// </summary>
            /// <param name="outageID"><see cref="Data.Outage#OutageID"/></param>
            /// <returns></returns>
            public DTOs.QueueOutage GetOutage(int outageID)
            {
                using (var db = DataExtensions.GetContext())
                {
                    // Returns null when no outage has this ID.
                    return db.Outages.Where(o => o.OutageID == outageID)
                        .Select(o => new DTOs.QueueOutage(o))
                        .ToList()
                        .FirstOrDefault();
                }
            }
        }
    }
}
