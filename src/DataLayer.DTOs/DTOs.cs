using System;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs
{
    /// <summary>Object used for formatting messages displayed to Seeker.</summary>
    public class ExpertFormattingData
    {
        /// <inheritdoc />
        public ExpertFormattingData(string queueName, Data.Expert expert)
        {
            QueueName = queueName;
            // Full name and display name start identical, first and last joined by a space, but
            // remain separately settable.
            ExpertFullName = expert.FirstName + " " + expert.LastName;
            ExpertDisplayName = expert.FirstName + " " + expert.LastName;
            ExpertEmail = expert.Email;
            ExpertFirstName = expert.FirstName;
            ExpertLastName = expert.LastName;
            ExpertId = expert.ExpertID;
        }

        /// <summary>Gets or sets expert's display name.</summary>
        public string ExpertDisplayName { get; set; }

        /// <summary>Gets or sets expert's email.</summary>
        public string ExpertEmail { get; set; }

        /// <summary>Gets or sets expert's first name.</summary>
        public string ExpertFirstName { get; set; }

        /// <summary>Gets or sets expert's full name.</summary>
        public string ExpertFullName { get; set; }

        /// <summary>Gets or sets queue name.</summary>
        public string QueueName { get; set; }

        /// <summary>Gets or sets expert's last name.</summary>
        public string ExpertLastName { get; set; }

        /// <summary>Gets or sets expert's ID.</summary>
        public int ExpertId { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
