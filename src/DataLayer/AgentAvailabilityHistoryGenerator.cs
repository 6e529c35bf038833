/*
 * Builds a per-queue timeline of one expert's availability over a time window, returned newest
 * first. GetResults drives it. GetAvailabilityRecords merges three kinds of record: availability
 * rows inside the window, the last availability row per queue at or before the start, and
 * enable/disable rows. It marks each record with its membership no-chats flag and splices in extra
 * records where a no-chats membership begins or ends. GetResults then groups the records by queue
 * and walks each group from oldest to newest with FixupPresenceAndDisabledState, seeded with the
 * queue's disabled state before the start; the records are shared objects changed in place, so the
 * walk alters the returned list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CsQuery.ExtensionMethods;
using DataLayer.Data;
using DataLayer.DTOs.Dashboard;
using log4net;

namespace DataLayer
{
    public class AgentAvailabilityHistoryGenerator
    {
        /// <summary>
        /// Window bounds; rows read inside the window match when their timestamp equals either
        /// bound.
        /// </summary>
        private readonly DateTime _start;
        private readonly DateTime _stop;
        /// <summary>
        /// A negative value means all queues in GetAvailabilityRecords, while
        /// GetBaselineAvailability filters only when the value is above zero.
        /// </summary>
        private readonly int _queueID;

        private readonly int _userID;
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public AgentAvailabilityHistoryGenerator(int queueID, int userID, DateTime start, DateTime stop )
        {
            _queueID = queueID;
            _userID = userID;
            _start = start; 
            _stop = stop;

        }
       
        /// <summary>
        /// GroupBy keeps the newest-first order inside each group, which the oldest-to-newest walk
        /// in FixupPresenceAndDisabledState relies on.
        /// </summary>
        public List<ExpertQueueAvailabilityRecord> GetResults(IDataContext db)
        {
            var availabilityRecords = GetAvailabilityRecords(db);
            foreach (var queueRecords in availabilityRecords.GroupBy(r => r.QueueID).ToList())
            {
                FixupPresenceAndDisabledState(GetBaselineDisabledState(db, queueRecords.Key),
                    queueRecords);
            }

         
            return availabilityRecords;
        }

        internal List<ExpertQueueAvailabilityRecord> GetAvailabilityRecords(IDataContext db)
        {
            // Membership rows are not limited to the window, so a membership added before the
            // start can still cover records inside it.
            var availabilities = 
                db.Repository<QueueAgentAvailability>().Where(qaa => qaa.ExpertID == this._userID && qaa.Timestamp >= this._start && qaa.Timestamp <= this._stop);

            var baselineAvailability = GetBaselineAvailability(db);
            
            var queueDisabilities =db.Repository<QueueAgentDisability>().Where(qad => qad.ExpertID == this._userID && qad.Timestamp >= this._start && qad.Timestamp <= this._stop);

            var queueMemberEvents = db.Repository<QueueExpert>().Where(qe => qe.ExpertID == this._userID);

            if (!(_queueID < 0))
            {
                availabilities = availabilities.Where(qaa => qaa.QueueID == _queueID);
                queueDisabilities = queueDisabilities.Where(qad => qad.QueueID == _queueID);
                queueMemberEvents = queueMemberEvents.Where(qe => qe.QueueID == _queueID);
            }
               
            // Availability rows leave IsEnabled unset, which later tells them apart from
            // enable/disable records.
            var availabilityRecords = (from qaa in availabilities
                select new ExpertQueueAvailabilityRecord()
                {
                    ExpertID = qaa.ExpertID,
                    QueueID = qaa.QueueID,
                    Timestamp = qaa.Timestamp,
                    BecameAvailable = qaa.BecameAvailable,
                    IMPresence = qaa.IMPresence,
                    QueueName = qaa.Queue.Name
                }).ToList();
            availabilityRecords.AddRange(baselineAvailability);


            // Disability rows carry their state in IsEnabled and leave BecameAvailable and
            // IMPresence at their defaults; the fixup later fills IMPresence from the next older
            // record.
            var disabilityRecords = (from qad in queueDisabilities
                select new ExpertQueueAvailabilityRecord()
                {
                    ExpertID = qad.ExpertID,
                    QueueID = qad.QueueID,
                    Timestamp = qad.Timestamp,
                    QueueName = qad.Queue.Name,
                    IsEnabled = qad.BecameAvailable
                }).ToList();
            availabilityRecords.AddRange(disabilityRecords);

            // Newest first: the searches in SpliceNoChatEvents and the fixup walk both depend on
            // this order.
            availabilityRecords =
                availabilityRecords.OrderByDescending(qaa => qaa.Timestamp).ToList();
          
            // WasAgentNoChatsAt takes the first covering event, so with overlapping memberships
            // the earliest-added one decides.
            var queueExperts = queueMemberEvents.OrderBy(qe => qe.AddedTimestamp).ToList();
            
            foreach (var availabilityRecord in availabilityRecords)
            {
                availabilityRecord.NoChats = WasAgentNoChatsAt(queueExperts, availabilityRecord);
            }

            availabilityRecords = SpliceNoChatEvents(queueExperts, availabilityRecords);
            return availabilityRecords;
        }

        private List<ExpertQueueAvailabilityRecord> GetBaselineAvailability(IDataContext db)
        {
            var ret = new List<QueueAgentAvailability>();

            // Newest first, then grouped by queue; the first row of each group is that queue's
            // latest row at or before the start when the grouping keeps this ordering.
            db.Repository<QueueAgentAvailability>().Where(
                    (qaa => qaa.ExpertID == _userID && qaa.Timestamp <= _start))
                .OrderByDescending(qaa=>qaa.Timestamp)
                .GroupBy(qaa => qaa.QueueID)
                .ForEach(grouping =>
                {
                    ret.Add(grouping.FirstOrDefault());

                });

            ret = ret.Where(r => r != null).ToList();
            if (this._queueID>0)
            {
                ret = ret.Where(r => r.QueueID == _queueID).ToList();
            }
            // Baseline records keep their own timestamps before the start, so they sort as the
            // oldest record of their queue.
            return ret.Select(qaa => new ExpertQueueAvailabilityRecord()
            {
                ExpertID = qaa.ExpertID,
                QueueID = qaa.QueueID,
                Timestamp = qaa.Timestamp,
                BecameAvailable = qaa.BecameAvailable,
                IMPresence = qaa.IMPresence,
                QueueName = qaa.Queue.Name
            }).ToList();
        }

        /// <summary>
        /// Only memberships flagged DisabledAtStart add records: a copy of the prevailing record at
        /// the moment the membership was added, with NoChats set, and, if the membership ended, a
        /// copy at the removal moment with NoChats cleared. Added records are appended at the end
        /// of the list until the final sort, so later searches in this loop can match them too.
        /// </summary>
        internal static List<ExpertQueueAvailabilityRecord> SpliceNoChatEvents(List<QueueExpert> mevents,
            List<ExpertQueueAvailabilityRecord> availabilityRecords)
        {
            List<ExpertQueueAvailabilityRecord> ret;

            foreach (var mevent in mevents.Where(m => m.DisabledAtStart))
            {
                var startStamp = mevent.AddedTimestamp;
                var endStamp = mevent.RemovedTimestamp;
                
                if (availabilityRecords.Count(r => r.QueueID == mevent.QueueID) == 0)
                {//shouldn't ever happen because of the baseline availability record
                    // With no record for the queue there is nothing to copy, so Offline records
                    // mark the start and, if present, the end.
                    availabilityRecords.Add(
                        ExpertQueueAvailabilityRecord.Offline(startStamp, mevent.ExpertID, mevent.QueueID, mevent.DisabledAtStart));

                    if (endStamp.HasValue)
                    {
                        availabilityRecords.Add(
                            ExpertQueueAvailabilityRecord.Offline(endStamp.Value, mevent.ExpertID, mevent.QueueID, false));
                    }
                }
                else
                {
                    // In the newest-first list the first hit is the latest record before the
                    // membership began; failing that, LastOrDefault takes the queue's oldest
                    // record.
                    var expertQueueAvailabilityRecord =
                        availabilityRecords.FirstOrDefault(r => r.QueueID == mevent.QueueID && r.Timestamp < startStamp);
             
                    if (expertQueueAvailabilityRecord == null)
                    {
                        expertQueueAvailabilityRecord =
                            availabilityRecords.LastOrDefault(
                                r => r.QueueID == mevent.QueueID );

                        if (expertQueueAvailabilityRecord != null)
                        {
                            var recordToAdd = Dupe(expertQueueAvailabilityRecord, mevent.AddedTimestamp, mevent.DisabledAtStart);
                            availabilityRecords.Add(recordToAdd);
                        }
                    }
                    else
                    {
                        var recordToAdd = Dupe(expertQueueAvailabilityRecord, mevent.AddedTimestamp, mevent.DisabledAtStart);
                        availabilityRecords.Add(recordToAdd);
                    }

                    if (endStamp.HasValue)
                    {
                        // Same search for the removal moment, so the copy keeps the state
                        // prevailing just before the membership ended.
                        var availabilityRecord =
                            availabilityRecords.FirstOrDefault(
                                r => r.QueueID == mevent.QueueID  && r.Timestamp < endStamp);

                        if (availabilityRecord == null)
                        {
                            Log.Error($"No availability record found before {endStamp.Value}");
                        }
                        else
                        {
                            var recordToAdd = Dupe(availabilityRecord, endStamp.Value, false);
                            availabilityRecords.Add(recordToAdd);
                        }
                    }
                }
            }

            // Restores newest-first order after the appends.
            ret = availabilityRecords.OrderByDescending(r => r.Timestamp).ToList();

            return ret;
        }

        /// <summary>
        /// Copies every state field of record but places it at timestamp with the given NoChats, so
        /// a spliced record continues the prevailing state.
        /// </summary>
        private static ExpertQueueAvailabilityRecord Dupe( ExpertQueueAvailabilityRecord record, DateTime timestamp,
            bool noChats)
        {
            return new ExpertQueueAvailabilityRecord()
            {
                ExpertID = record.ExpertID,
                QueueID = record.QueueID,
                BecameAvailable = record.BecameAvailable, //not used when chat
                QueueName = record.QueueName,
                IsEnabled = record.IsEnabled,
                IMPresence = record.IMPresence,
                Timestamp = timestamp,
                NoChats = noChats
            };
        }

        /// <summary>
        /// Example: a membership added at 10:00, removed at 11:00, with DisabledAtStart true gives
        /// true for a record at 10:30 and false at 11:00, since removal is exclusive; no covering
        /// membership gives false.
        /// </summary>
        internal static bool WasAgentNoChatsAt(List<QueueExpert> mevents, ExpertQueueAvailabilityRecord record)
        {
            return mevents.FirstOrDefault(qe =>
                qe.QueueID == record.QueueID &&
                qe.ExpertID == record.ExpertID &&
                qe.AddedTimestamp <= record.Timestamp &&
                (!qe.RemovedTimestamp.HasValue ||
                qe.RemovedTimestamp > record.Timestamp))?.DisabledAtStart ?? false;
        }

        /// <summary>
        /// Example, newest first: [avail 12:00, disable 11:00, avail 10:00], initiallyDisabled
        /// false. At 10:00 nothing changes; at 11:00 disabled becomes true and IMPresence is taken
        /// from 10:00; at 12:00 IsEnabled is set to false.
        /// </summary>
        internal static void FixupPresenceAndDisabledState(bool initiallyDisabled, IEnumerable<ExpertQueueAvailabilityRecord> queueRecords)
        {
            var disabled = initiallyDisabled;
            var records = queueRecords.ToList();
            for (var i = records.Count - 1; i >= 0; i--)
            {
                if (records[i].IsEnabled != null)
                {
                    // An enable/disable record sets the carried state for every newer record up to
                    // the next such record.
                    disabled = !records[i].IsEnabled.Value;

                    // IM Presence changes do not apply to the agent page-in presence state change
                    if (i != records.Count - 1)
                        records[i].IMPresence = records[i + 1].IMPresence;
                    else
                        records[i].IMPresence = 0;
                }

                // Only unset values are filled, so explicit enable/disable states are never
                // overwritten.
                if (records[i].IsEnabled == null && disabled)
                {
                    records[i].IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// True only when the latest disability row strictly before the start turned the agent off;
        /// with no such row the queue counts as enabled.
        /// </summary>
        internal bool GetBaselineDisabledState(IDataContext db, int queueId)
        {
            var disability = db.Repository<QueueAgentDisability>()
                .Where(qad => qad.ExpertID == _userID && qad.QueueID == queueId && qad.Timestamp < _start)
                .OrderByDescending(qad => qad.Timestamp).FirstOrDefault();
            return disability != null && !disability.BecameAvailable;
        }
    }
}
