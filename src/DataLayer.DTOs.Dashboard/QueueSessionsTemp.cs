/*
 * Copies the wait time, connected time, seeker status and start time of one session;
 * QueueStatusDurations takes a list of these to compute its averages.
 */
using System;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Dashboard
{
    public class QueueSessionsTemp
    {
        public QueueSessionsTemp(Session s)
        {
            WaitTime = s.WaitTime;
            ConnectedTime = s.ConnectedTime;
            SeekerStatus = s.SeekerStatus;
            SessionStartTime = s.SessionStartTime;
        }

        /// <summary>
        /// Both times are nullable, and a session lacking one is left out of that average in
        /// QueueStatusDurations.
        /// </summary>
        public TimeSpan? WaitTime { get; set; }
        public TimeSpan? ConnectedTime { get; set; }
        public int SeekerStatus { get; set; }
        public DateTime SessionStartTime { get; set; }
    }
}
