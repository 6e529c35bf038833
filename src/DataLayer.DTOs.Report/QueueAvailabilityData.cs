using DataLayer.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DataLayer.DTOs.Report
{
    /// <summary>
    /// One point at which a queue's availability was recorded. Equality and the hash use only
    /// QueueId, Timestamp and Available, so records differing only in name or reason compare equal.
    /// </summary>
    public class QueueAvailabilityRecord
    {
        public int QueueId { get; }

        public DateTime Timestamp { get; set; }
        public string Ticks { get { return this.Timestamp.Ticks.ToString(); } }
        public bool Available { get; }
        public string AvailableStr
        {
            get
            {
                return Available ? "Online" : "Offline";
            }
        }
        public string QueueName { get; set; }
        public QueueAvailabilityChangeReason? ReasonCode { get; set; }
        public string Reason
        {
            get
            {
                // A null ReasonCode shows as "Unknown". NoAgentsAvailable becomes "No Agents
                // Available".
                return SplitCamelCase(ReasonCode.GetValueOrDefault().ToString());
            }
        }


        public static string SplitCamelCase(string input)
        {
            // A space goes before every capital and the leading one is trimmed, so runs of
            // capitals split per letter: "ABC" gives "A B C".
            return Regex.Replace(input, "([A-Z])", " $1", RegexOptions.Compiled).Trim();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:DataLayer.DTOs.Report.QueueAvailabilityRecord"/> class.
        /// Constructor that takes no QueueAvailability.
        /// </summary>
        /// <param name="queueId">Queue identifier.</param>
        /// <param name="timestamp">Timestamp.</param>
        /// <param name="available">If set to <c>true</c> available.</param>
        public QueueAvailabilityRecord(int queueId, DateTime timestamp, bool available)
        {
            this.QueueId = queueId;
            this.Timestamp = timestamp;
            this.Available = available;

        }

        /// <summary>
        /// Null in gives null out, so this can wrap a FirstOrDefault result directly.
        /// </summary>
        public static QueueAvailabilityRecord Create( DataLayer.Data.QueueAvailability queueAvailability )
        {
            if( queueAvailability == null )
            {
                return null;
            }

            return new QueueAvailabilityRecord( queueAvailability );

        }

        public override bool Equals(object obj)
        {
            var record = obj as QueueAvailabilityRecord;
            return record != null &&
                QueueId == record.QueueId &&
                Timestamp == record.Timestamp &&
                Available == record.Available;
        }

        /// <summary>
        /// This must stay consistent with Equals: hash the same three fields.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -577118936;
            hashCode = hashCode * -1521134295 + QueueId.GetHashCode();
            hashCode = hashCode * -1521134295 + Timestamp.GetHashCode();
            hashCode = hashCode * -1521134295 + Available.GetHashCode();
            return hashCode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:DataLayer.DTOs.Report.QueueAvailabilityRecord"/> class.
        /// Constructor that takes in a queueAvailability to default most values
        /// </summary>
        /// <param name="queueAvailability">Queue availability.</param>
        /// 
        private QueueAvailabilityRecord(DataLayer.Data.QueueAvailability queueAvailability)
        {
            QueueId = queueAvailability.QueueID;
            Timestamp = queueAvailability.Timestamp;
            Available = queueAvailability.Available;
            // The stored reason is cast as is. A number with no matching member is kept and prints
            // as digits.
            ReasonCode = (QueueAvailabilityChangeReason?)queueAvailability.Reason;
        }

    }

    /// <summary>
    /// Queue availability data.
    /// </summary>
    public class QueueAvailabilityData
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Initializes a new instance of the <see cref="T:DataLayer.DTOs.Report.QueueAvailabilityData"/> class.
        /// </summary>
        /// <param name="events">Events.</param>
        /// <param name="previous">This is the last event whose timestamp is before the queue was last activated, null if there was no</param>
        public QueueAvailabilityData(List<QueueAvailabilityRecord> events, QueueAvailabilityRecord previous, bool alwaysOn, string queueName = null)
        {
            // The list is kept as passed, not copied, so FixupEvents changes the caller's list.
            this.AvailabilityEvents = events;
            this.PreviousAvailability = previous;
            this.AlwaysOn = alwaysOn;
            this.QueueName = queueName ?? string.Empty;
        }

        /// <summary>
        /// Alway's on queues do not save changes to their state in the db.
        /// </summary>
        /// <value>The events.</value>
        public List<QueueAvailabilityRecord> AvailabilityEvents { get; }

        //keep track if queue always on, because we cannot fixup the events when queue always Enabled
        public bool AlwaysOn { get;  }
        public QueueAvailabilityRecord PreviousAvailability { get; }
        public string QueueName { get; }
   

        /// <summary>
        /// shortcut to this.AvailabilityEvents.Count, to make index checks neater
        /// </summary>
        /// <value>The count.</value>
        public int Count
        {
            get { return this.AvailabilityEvents.Count; }
        }

        /// <summary>
        /// Gets the max ticks of all of the events.
        /// </summary>
        /// <value>The max ticks.</value>
        public long MaxTicks
        {
            // This throws on an empty list. After FixupEvents there are always at least two
            // entries.
            get { return this.AvailabilityEvents.Max(av => av.Timestamp.Ticks); }
        }

        /// <summary>
        /// Gets the minimum ticks of all of the events.
        /// </summary>
        /// <value>The minimum ticks.</value>
        public long MinTicks
        {
            get { return this.AvailabilityEvents.Min(av => av.Timestamp.Ticks); }
        }

        /// <summary>
        /// Returns the event at the index, for indexed access
        /// </summary>
        /// <returns>The <see cref="QueueAvailabilityRecord"/>.</returns>
        /// <param name="i">The index.</param>
        public QueueAvailabilityRecord this[int i]
        {
            get { return this.AvailabilityEvents[i]; }
        }

        /// <summary>
        /// Afterwards the list holds an entry at startTime, or one earlier, and always ends with a
        /// record at endTime, so Count is at least 2. It changes the list in place and returns
        /// this. Each call appends another endTime record. The first and last entries are taken to
        /// be the earliest and latest.
        /// </summary>
        public QueueAvailabilityData FixupEvents(DateTime startTime, DateTime endTime, int queueId)
        {
            //need to have at least one avail record at the start of the collection
            //that starts at the beginning of the date range
            //first check for empty and if so create
            //set up based on previous
            if (this.AvailabilityEvents.Count == 0)
            {
                // Only always-on queues inherit the previous state here, defaulting to online. A
                // queue that is not always on with no events starts offline even when the previous
                // record was online.
                if (AlwaysOn)
                {
                    this.AvailabilityEvents.Add(new QueueAvailabilityRecord(queueId, startTime,
                        this.PreviousAvailability?.Available ?? true));
                }

                //if it is still empty then only happens if enabled is false in init as well
                if (this.AvailabilityEvents.Count == 0)
                {
                    //set offline at start of period since it was empty and not necessarily always on
                    this.AvailabilityEvents.Add(new QueueAvailabilityRecord(queueId, startTime, false));
                }
            }
            //not left empty so check first entry to see if it starts after the start parameter
            //if so, then we set the first one to a record containing the same as what pre-start was.
            else if (this.AvailabilityEvents[0].Timestamp > startTime)
            {
                // The state before the first event is backfilled from the previous record,
                // defaulting to offline even for always-on queues.
                this.AvailabilityEvents.Insert( 0, new QueueAvailabilityRecord( queueId, startTime, PreviousAvailability?.Available ?? false ) );        
            }

            // State persists until overwritten, but we need to make sure that we at least know the 
            // current state of the queue from startTime through endTime.
            QueueAvailabilityRecord lastRecord = this.AvailabilityEvents.LastOrDefault();

            // This is never null here, since the list is non-empty by this point.
            if( lastRecord != null )
            {
                // The last state is repeated at endTime so the final interval has an end. This is
                // added even when the last event is already at endTime.
                this.AvailabilityEvents.Add( new QueueAvailabilityRecord( queueId, endTime, lastRecord.Available ) );
            }

            return this;
        }


         /// <summary>
        /// Factory method to fetch data and create an instance. We do not select * into it, but rather pull in what we need for memory and performance reasons
        /// </summary>
        /// <returns>The create.</returns>
        /// <param name="queueId">Queue identifier.</param>
        /// <param name="startTime">Start time.</param>
        /// <param name="endTime">End time.</param>
        /// <param name="dataContext">Data context.</param>
        public static QueueAvailabilityData Create(int queueId, DateTime startTime, DateTime endTime, IDataContext dataContext)
        {
            // Both ends are inclusive. No ordering is applied here.
            var events = dataContext.Repository<DataLayer.Data.QueueAvailability>()
                .Where(qa => qa.QueueID == queueId && qa.Timestamp >= startTime && qa.Timestamp <= endTime)
                .Select(qa => QueueAvailabilityRecord.Create(qa))
                .ToList();

            //fetch whether this queue is always on
            var queue = dataContext.Repository<DataLayer.Data.Queue>()
                .FirstOrDefault(q => q.QueueID == queueId);

            //need to know if always on, because then we can't get an actual "previous"
            var alwaysOn = queue?.AlwaysOn ?? false;

            //grab our "previous" record
            var previous = QueueAvailabilityRecord.Create(dataContext.Repository<DataLayer.Data.QueueAvailability>()
                .Where(qa => qa.QueueID == queueId && qa.Timestamp < startTime)
                .OrderByDescending(qa => qa.Timestamp)
                .FirstOrDefault());

            // An unknown queue id gives AlwaysOn false and an empty name.
            return new QueueAvailabilityData(events, previous, alwaysOn, queue?.Name);

        }

    }
}
