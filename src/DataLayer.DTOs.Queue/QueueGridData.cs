/*
 * Builds a queue grid row from the combined QueueGridTemp result, deriving a display state from
 * the license key and the enabled flag. A second constructor accepts a Data.Queue by converting it
 * to QueueGridTemp first.
 */
using DataLayer.DTOs.Dashboard;
using DataLayer.Data;
using System;
using Chime.Utils;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Queue
{
    // This is a bit crazy, but It's the way to handle the database now 
    //   Information is spread across multiple tables and getting a single stored procedures return type resolved to us would allow one function 
    //    instead of 3 separate calls.
    public class QueueGridData
    {
        /// <summary>
        /// The state is decided in this order. A key that cannot be parsed gives Expired. A parsed
        /// key with an expiry date before now (UTC) also gives Expired, even if the queue is
        /// enabled. Otherwise the IsEnabled flag chooses Enabled or Disabled.
        /// </summary>
        public QueueGridData(QueueGridTemp q)
        {
            var parsedLicense = LicenseKey.Parse(q.LicenseKey);
            if (parsedLicense != null)
            {
                var expired = parsedLicense.ExpirationDate < DateTime.UtcNow;
                isEnabled = expired ? Dashboard.QueueState.Expired : q.IsEnabled ? Dashboard.QueueState.Enabled : Dashboard.QueueState.Disabled;
            }
            else
            {
                isEnabled = Dashboard.QueueState.Expired;
            }


            id = q.QueueID;
            name = q.Name;
            description = q.Description;
            dispatcherUri = q.Uri;
            queueMode = q.QueueModeName;
            agentCount = q.ExpertCount;
            managerCount = q.ManagerCount;
            creator = q.Creator;
            PubliclyPublished = q.PublishedPublicly;
        }

        /// <summary>
        /// The chained constructor runs first; the body then reassigns id, name, description and
        /// publish flag directly from the entity, overriding what the temp copy produced.
        /// </summary>
        public QueueGridData(Data.Queue q) : this(new QueueGridTemp(q))
        {
            id = q.QueueID;
            name = q.Name;
            description = q.Description;

            PubliclyPublished = q.PublishedPublicly;
        }

        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string dispatcherUri { get; set; }
        public string queueMode { get; set; }
        public int agentCount { get; set; }
        public int managerCount { get; set; }
        public string creator { get; set; }
        public QueueState isEnabled { get; set; }
        public bool QueueState { get; set; }
        public bool PubliclyPublished { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
