using System;
using System.Collections.Generic;
using DataLayer.DTOs.Admin;
using DataLayer.DTOs.Expert;
using Newtonsoft.Json;

namespace DataLayer.DTOs
{
    /// <summary>Class used as output for session extract API controller.</summary>
    public class SessionExportData
    {
        /// <summary>Gets or sets queue ID.</summary>
        public int QueueID { get; set; }

        /// <summary>Gets or sets queue name.</summary>
        public string QueueName { get; set; }

        /// <summary>Gets or sets expert name.</summary>
        public string AgentFullName { get; set; }

        /// <summary>Gets or sets seeker name.</summary>
        public string SeekerName { get; set; }

        /// <summary>Gets or sets session question.</summary>
        public string Question { get; set; }

        /// <summary>Gets or sets session start time.</summary>
        public DateTime SessionStartTime { get; set; }

        /// <summary>Gets or sets seeker wait time.</summary>
        public TimeSpan? SeekerWaitTime { get; set; }

        /// <summary>Gets or sets connected time.</summary>
        public TimeSpan? ConnectedTime { get; set; }

        /// <summary>Gets or sets session chat messages.</summary>
        public List<ChatMessage> ChatMessages { get; set; }

        /// <summary>Gets or sets session ID.</summary>
        public int SessionID { get; set; }

        /// <summary>Gets or sets session guid.</summary>
        public string SessionGuid { get; set; }

        /// <summary>Gets or sets a value indicating whether resolved.</summary>
        public bool Resolved { get; set; }

        /// <summary>Gets or sets session rating.</summary>
        public int? SessionRating { get; set; }

        /// <summary>Gets or sets seeker comment.</summary>
        public string SeekerComment { get; set; }

        /// <summary>Gets or sets session tags.</summary>
        public List<SessionTag> Tags { get; set; }

        /// <summary>Gets or sets agent comments.</summary>
        public List<SessionComment> AgentComments { get; set; }

        /// <summary>Gets or sets dictionary of collected seeker data.</summary>
        public Dictionary<string, string> SeekerData { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Serializes the whole export, including chat messages, tags, comments and seeker
            // data. Lists that were never set appear as null rather than as empty arrays.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    /// <summary>Class representing a message from session chat history.</summary>
    public class ChatMessage
    {
        /// <summary>Gets or sets session message sender name.</summary>
        public string SenderName { get; set; }

        /// <summary>Gets or sets session message.</summary>
        public string Message { get; set; }

        /// <summary>Gets or sets session message sent time.</summary>
        public DateTime MessageSentTime { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            // Used on its own for a single message. Inside a SessionExportData, messages are
            // serialized as part of the parent, so this override is not called there.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
