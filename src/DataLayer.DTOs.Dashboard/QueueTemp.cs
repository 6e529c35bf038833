using Newtonsoft.Json;

namespace DataLayer.DTOs.Dashboard
{
    public class QueueTemp
    {
        /// <summary>
        /// QueueStatus reads QueueID, Name and expertCount from this type. IsEnabled and LicenseKey
        /// are not used there.
        /// </summary>
        public int QueueID { get; set; }

        /// <summary>
        ///     Whether calls should be routed to this queue
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        ///     Unique identifier for this queue
        ///     Appears in guest URL
        /// </summary>
        public string Name { get; set; }

        public string LicenseKey { get; set; }

        /// <summary>
        ///     Number of experts actively participating in this queue, including those disabled and logged out
        /// </summary>
        public int expertCount { get; set; }
    }
}
