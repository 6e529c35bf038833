/*
 * Event data naming the queue and expert whose status changed, whether the expert became
 * available, and the expert's presence.
 */
namespace DataLayer.DTOs
{
    using System;
    using Chime.Enums;

    /// <summary>
    /// Defines an event when an expert's status changes
    /// </summary>
    public class ExpertStatusChangedEventArgs : EventArgs
    {
        public int QueueID { get; set; }

        public int ExpertID { get; set; }

        public bool BecameAvailable { get; set; }

        public int PresenceState { get; set; }

        public ExpertStatusChangedEventArgs(int queueId, int expertId, bool becameAvailable, PresenceAvailability presence)
        {
            this.QueueID = queueId;
            this.ExpertID = expertId;
            this.BecameAvailable = becameAvailable;
            // Stored as the enum's underlying int rather than as PresenceAvailability, so
            // consumers compare against the numeric value.
            this.PresenceState = (int)presence;
        }
    }
}
