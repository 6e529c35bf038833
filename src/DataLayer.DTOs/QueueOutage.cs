using System;
using System.Text;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs
{
    /// <summary>Class representing a public facing outage message entity.</summary>
    public class QueueOutage
    {
        /// <summary>Initializes a new instance of the <see cref="QueueOutage" /> class.</summary>
        /// <param name="o">Outage entity.</param>
        public QueueOutage(Data.Outage o)
        {
            Title = o.Title;
            Body = o.Body;
            CreatedTime = o.CreatedTime;
            CreatorID = o.CreatorID;
            // The outage's Expert and Queue must be loaded. A null for either throws here.
            CreatorName = $"{o.Expert.FirstName} {o.Expert.LastName}";
            QueueName = o.Queue.Name;
            OutageID = o.OutageID;
            QueueID = o.QueueID;
            isActive = o.isActive;
            isPlanned = o.isPlanned;
            isScheduled = o.isScheduled;
            // This is computed once, against the clock at construction, and does not change
            // afterwards.
            isUpcoming = CheckOutageUpcomingStatus(o);
            OutageStart = o.outageStart;
            OutageStop = o.outageStop;
        }

        public int QueueID { get; set; }

        public int OutageID { get; set; }

        /// <summary>Gets or sets outage creator ID.</summary>
        public int CreatorID { get; set; }

        /// <summary>Gets or sets outage creator name.</summary>
        public string CreatorName { get; set; }

        /// <summary>Gets or sets queue name.</summary>
        public string QueueName { get; set; }

        /// <summary>Gets or sets outage created time.</summary>
        public DateTime CreatedTime { get; set; }

        /// <summary>Gets or sets outage title.</summary>
        public string Title { get; set; }

        /// <summary>Gets or sets body.</summary>
        public string Body { get; set; }

        /// <summary>Gets or sets a value indicating whether is scheduled.</summary>
        public bool isScheduled { get; set; }

        /// <summary>Gets or sets a value indicating whether is active.</summary>
        public bool isActive { get; set; }

        /// <summary>Gets or sets a value indicating whether planned.</summary>
        public bool isPlanned { get; set; }

        /// <summary>Gets or sets a value indicating whether upcoming.</summary>
        public bool isUpcoming { get; set; }

        /// <summary>Gets the date time for the outage start</summary>
        public DateTime? OutageStart { get; set; }

        /// <summary>Gets the date time for the outage stop</summary>
        public DateTime? OutageStop { get; set; }

        /// <summary>Checks if the given outage is upcoming or not.</summary>
        /// <param name="outage">Outage to check.</param>
        /// <returns>Returns if outageStart is after the current time and the outage is scheduled.</returns>
        private static bool CheckOutageUpcomingStatus(Data.Outage outage)
        {
            // An outage is upcoming only when it is scheduled and its start is strictly after now.
            // A missing start gives false. The comparison ignores DateTime.Kind, so the start is
            // treated as UTC.
            if (!outage.isScheduled)
                return false;

            if (outage.outageStart.HasValue)
                return DateTime.Compare(outage.outageStart.Value, DateTime.UtcNow) > 0;
            return false;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>Tries to create pretty representation of outage info.</summary>
        /// <returns>
        ///     Returns like:
        ///     bold{outage title} <br /> un-formatted <span>{outage body}</span> <br /> un-formatted <span>In effect from 
        ///     {CreatedDate.ToLocalTime()} {timezone}</span>
        /// </returns>
        public string ToHtml()
        {
            // Title and Body are HTML-encoded. Dates come from DateTime formatting.
            var sb = new StringBuilder();
            sb.Append("<strong>" + System.Net.WebUtility.HtmlEncode(Title) + "</strong><br/>");
            sb.Append("<span>" + System.Net.WebUtility.HtmlEncode(Body) + "</span><br/>");
            // The zone name reflects the server's daylight state now, not at the outage's time.
            // ToLocalTime treats unspecified-kind values as UTC.
            var localZone = TimeZone.CurrentTimeZone.IsDaylightSavingTime(DateTime.Now)
                ? TimeZone.CurrentTimeZone.DaylightName
                : TimeZone.CurrentTimeZone.StandardName;

            // A range is shown only when both ends are set. A lone start or stop falls back to the
            // created time.
            if (OutageStart != null && OutageStop != null)
            {
                sb.Append(
                    $"<span>In effect from {OutageStart.Value.ToLocalTime()} to {OutageStop.Value.ToLocalTime()} {localZone}</span>");
            }
            else
            {
                sb.Append($"<span>In effect from {CreatedTime.ToLocalTime()} {localZone}</span>");
            }

            return sb.ToString();
        }
    }
}
