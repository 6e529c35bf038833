/*
 * Puts availability changes from current records, archived records and disability records into one
 * shape: expert, queue, a flag for whether the agent became available, and a timestamp. Each
 * constructor copies the same four fields, so consumers handle every source alike. The
 * parameterless constructor leaves them at their defaults.
 */
using System;

namespace DataLayer.DTOs.Report
{
    public class AvailabilityEventRecord
    {
        public AvailabilityEventRecord()
        { }

        public AvailabilityEventRecord(Data.QueueAgentAvailability qaa)
        {
            ExpertID = qaa.ExpertID;
            QueueID = qaa.QueueID;
            BecameAvailable = qaa.BecameAvailable;
            Timestamp = qaa.Timestamp;
        }

        public AvailabilityEventRecord(Data.QueueAgentAvailabilityArchive qaa)
        {
            ExpertID = qaa.ExpertID;
            QueueID = qaa.QueueID;
            BecameAvailable = qaa.BecameAvailable;
            Timestamp = qaa.Timestamp;
        }

        public AvailabilityEventRecord(Data.QueueAgentDisability qad)
        {
            ExpertID = qad.ExpertID;
            QueueID = qad.QueueID;
            BecameAvailable = qad.BecameAvailable;
            Timestamp = qad.Timestamp;
        }

        public int ExpertID { get; set; }
        public int QueueID { get; set; }
        public bool BecameAvailable { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
