using System;
using System.Collections.Generic;
using System.Linq;
using Chime.Enums;
using Chime.Utils;
using DataLayer.DTOs.Dashboard;
using Newtonsoft.Json;

namespace DataLayer.DTOs
{
    /// <summary>
    /// Session row for reports. Its string members are formatted from the DateTime and TimeSpan
    /// values at read time.
    /// </summary>
    public class QueueSessionDetails
    {
        /// <summary>
        /// Parsed session metadata. It is null after the parameterless constructor, hence the
        /// null-conditional reads.
        /// </summary>
        protected SeekerDataDictionary _seekerDataDictionary;

        /// <summary>
        /// The dictionary stays out of JSON; selected keys are exposed through their own
        /// properties.
        /// </summary>
        [JsonIgnore]
        public SeekerDataDictionary SeekerData => _seekerDataDictionary;

        /// <summary>Gets or sets id.</summary>
        public int id { get; set; }

        /// <summary>Gets or sets session's start time.</summary>
        public string started => SessionStartTime.ToString("O");

        /// <summary>Gets or sets date that session start time occurred on.</summary>
        public string startedDate => SessionStartTime.ToString("yyyy-MM-dd");

        /// <summary>Gets or sets the GMT time that session started.</summary>
        public string startedTime => SessionStartTime.ToString("HH:mm:ss");

        /// <summary>
        /// The string properties format this value with no time-zone conversion.
        /// </summary>
        public DateTime SessionStartTime { get; set; }

        /// <summary>Gets the time the queue session was accepted by an agent.  Returns <c>null</c> if there's no accepted time.</summary>
        public DateTime? SessionAcceptedTime
        {
            get
            {
                // Only an empty connectedTime means not accepted. A null one, as left by the
                // parameterless constructor, still yields start plus wait. Example: start 10:00:00
                // and wait 00:03:20 give 10:03:20.
                if (connectedTime == string.Empty)
                    return null;

                return SessionStartTime + WaitTime;
            }
        }

        /// <summary>Gets or sets date that session start time occurred on.</summary>
        public string acceptedDate => SessionAcceptedTime?.ToString("yyyy-MM-dd") ?? string.Empty;

        /// <summary>Gets the accepted time, as converted to string for JSON output if there is one.</summary>
        public string acceptedTime => SessionAcceptedTime?.ToString("HH:mm:ss") ?? string.Empty;

        /// <summary>Gets or sets date on which the session ended</summary>
        public DateTime? SessionEndTime { get; set; }

        /// <summary>Gets or sets GMT date session ended</summary>
        public string ended => SessionEndTime?.ToString("O") ?? string.Empty;

        /// <summary>Gets or sets date session ended</summary>
        public string endDate => SessionEndTime?.ToString("yyyy-MM-dd") ?? string.Empty;

        /// <summary>Gets or sets time the session ended in GMT</summary>
        public string endTime => SessionEndTime?.ToString("HH:mm:ss") ?? string.Empty;

        public string seekerName { get; set; }

        public string question { get; set; }

        public string metatag { get; set; }

        public string state { get; set; }

        /// <summary>Gets or sets the session state.</summary>
        public SessionState SessionState { get; set; }

        public string waitTime { get; set; }

        /// <summary>Gets or sets wait time timespan.</summary>
        public TimeSpan WaitTime { get; set; }

        public string connectedTime { get; set; }

        /// <summary>Gets or sets connected time timespan.</summary>
        public TimeSpan ConnectedTime { get; set; }

        public string expert { get; set; }

        public string BotName { get; set; }

        /// <summary>Gets or sets expert id.</summary>
        public int? ExpertID { get; set; }

        public string sessionGuid { get; set; }

        public int SeekerId { get; set; }

        /// <summary>Gets or sets seeker stub.</summary>
        public SeekerStub seeker { get; set; }

        /// <summary>Gets or sets details link.</summary>
        public string DetailsLink { get; set; }

        /// <summary>Gets or sets rating.</summary>
        public string Rating { get; set; }

        /// <summary>Gets or sets seeker comment.</summary>
        public string SeekerComment { get; set; }

        /// <summary>Gets or sets seeker comment's percent sentiment.</summary>
        public string SeekerCommentSentimentPercentage { get; set; }

        /// <summary>Gets or sets aggregate sentiment percentage for agent's comments</summary>
        public string AgentAggregateSentimentPercentage { get; set; }

        /// <summary>Gets or sets aggregate sentiment percentage for guest's comments</summary>
        public string GuestAggregateSentimentPercentage { get; set; }

        /// <summary>Gets or sets problem tag.</summary>
        public string ProblemTag { get; set; }

        /// <summary>Gets or sets session tags.</summary>
        public string SessionTags { get; set; }

        /// <summary>Gets or sets queue id.</summary>
        public int QueueId { get; set; }

        /// <summary>Gets or sets queue name.</summary>
        public string QueueName { get; set; }

        /// <summary>Gets or sets a value indicating whether resolved.</summary>
        public bool Resolved { get; set; }

        /// <summary>Gets or sets seeker email.</summary>
        public string SeekerEmail => seeker?.SeekerEmail;

        /// <summary>Gets or sets seeker phone.</summary>
        public string SeekerPhone => _seekerDataDictionary?.Get("Phone");

        /// <summary>Gets or sets a value indicating whether web seeker.</summary>
        public bool WebSeeker { get; set; }

        public int? RolledOverTo { get; set; }

        /// <summary>Gets or sets deflection reason.</summary>
        public string DeflectionReason => _seekerDataDictionary?.Get("DeflectionReason");

        /// <summary>Gets or sets deflection comment.</summary>
        public string DeflectionComment => _seekerDataDictionary?.Get("AutoDeflectComment");

        public string Locale => _seekerDataDictionary?.Get("locale");

        public string CombinedSessionComments { get; set; } = string.Empty;
        /// <summary>
        /// Precedence: an explicit chatType key wins. A web seeker with neither platform nor
        /// referrer is Bot, with either it is WebClient. Everything else is Teams.
        /// </summary>
        public string ChatType
        {
            get
            {
                var chatType = _seekerDataDictionary?.Get("chatType");
                if (!string.IsNullOrEmpty(chatType))
                    return chatType;

                if (WebSeeker)
                {
                    var platform = _seekerDataDictionary?.Get("platform");
                    var referrer = _seekerDataDictionary == null ? null : SeekerDataProps.GetReferrerUrl(_seekerDataDictionary);

                    return string.IsNullOrEmpty(platform) && string.IsNullOrEmpty(referrer) ? "Bot" : "WebClient";
                }

                return "Teams";
            }
        }
        /// <summary>Initializes a new instance of the <see cref="QueueSessionDetails" /> class.</summary>
        public QueueSessionDetails()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="QueueSessionDetails" /> class.</summary>
        /// <param name="qs">Queue session.</param>
        public QueueSessionDetails(SessionDetailsTemp qs)
        {
            id = qs.SessionID;
            SessionStartTime = qs.SessionStartTime;
            SessionEndTime = qs.SessionEndTime;
            seekerName = qs.seekerName;
            question = qs.Question;
            metatag = "na";
            state = qs.SessionState.ToString();
            SessionState = qs.SessionState;
            // For sessions still waiting or connecting, these use DateTime.UtcNow, so values
            // depend on when the object is built. SessionStartTime is treated as UTC.
            WaitTime = CalculateWaitTime(qs.WaitTime, qs.SessionStartTime , qs.SessionState);
            waitTime = CalculateWaitTimeString(qs.WaitTime, qs.SessionStartTime, qs.SessionState);
            connectedTime = CalculateConnectedTimeString(qs.ConnectedTime, qs.WaitTime, qs.SessionStartTime, qs.SessionState);
            ConnectedTime = CalculateConnectedTime(qs.ConnectedTime, qs.WaitTime, qs.SessionStartTime, qs.SessionState);

            // Several experts are joined with duplicates removed. Otherwise the single name is
            // used, or empty when null.
            if (qs.SessionExperts?.Count > 1)
                expert = string.Join(", ", qs.SessionExperts.Distinct());
            else
                expert = qs.sessionExpert ?? string.Empty;

            ExpertID = qs.SessionExpertID;

            sessionGuid = qs.SessionsGUID;

            SeekerId = qs.SeekerID;
            seeker = new SeekerStub()
            {
                SeekerID = qs.SeekerID,
                SeekerName = qs.seekerName,
                SeekerEmail = qs.SeekerEmail
            };
            _seekerDataDictionary = new SeekerDataDictionary(qs.metaData);
            // Shows "Not Provided" when no skill tags are present.
            ProblemTag = _seekerDataDictionary.GetSeekerSkillTags() ?? "Not Provided";
            // A missing rating shows as "0".
            Rating = qs.Rating.GetValueOrDefault().ToString();
            SeekerComment = qs.SeekerComment;
            // Score fraction times 100, one decimal, current culture. Example: 0.8734 gives
            // "87.3%". Null gives "N/A".
            SeekerCommentSentimentPercentage = qs.GuestCommentSentimentScore != null ? (qs.GuestCommentSentimentScore.Value * 100).ToString("F1") + "%" : "N/A";
            GuestAggregateSentimentPercentage = qs.GuestAggregateSentimentScore != null ? (qs.GuestAggregateSentimentScore.Value * 100).ToString("F1") + "%" : "N/A";
            AgentAggregateSentimentPercentage = qs.AgentAggregateSentimentScore != null ? (qs.AgentAggregateSentimentScore.Value * 100).ToString("F1") + "%" : "N/A";
            SessionTags = qs.SessionTags;
            QueueId = qs.QueueID;
            Resolved = qs.Resolved;
            WebSeeker = qs.Webseeker;
            RolledOverTo = qs.RolledOverTo;
        }

        /// <summary>Calculates the wait time as a string</summary>
        /// <param name="waitTime">Passed state that <i>may</i> contain the session wait time if already calculated</param>
        /// <param name="sessionStartTime">The session's start time</param>
        /// <param name="state">The session state</param>
        /// <returns>String representing the wait time for the session</returns>
        private static string CalculateWaitTimeString(TimeSpan? waitTime, DateTime sessionStartTime, SessionState state)
        {
            if (waitTime != null)
            {
                // hh is the hours part only, so days are dropped. Example: a wait of 1 day 2 hours
                // prints "02:00:00".
                return waitTime.Value.ToString(@"hh\:mm\:ss");
            }

            // No wait time calculated yet, so we calculate it from "right now" if the session is waiting, otherwise return nothing
            if (state == SessionState.Waiting)
                return (DateTime.UtcNow - sessionStartTime).ToString(@"hh\:mm\:ss");
            return "";
        }

        /// <summary>Like <see cref="CalculateWaitTimeString"/> except returns a <see cref="TimeSpan"/></summary>
        /// <param name="waitTime">Passed state that <i>may</i> contain the session wait time if already calculated</param>
        /// <param name="sessionStartTime">The session's start time</param>
        /// <param name="state">The session state</param>
        /// <returns><see cref="TimeSpan"/> representing the wait time for the session</returns>
        private static TimeSpan CalculateWaitTime(TimeSpan? waitTime, DateTime sessionStartTime, SessionState state)
        {
            // A stored wait time wins. Otherwise it is measured live only while Waiting, and is
            // zero in every other state.
            if (waitTime != null)
            {
                return waitTime.Value;
            }

            // No wait time calculated yet, so we calculate it from "right now" if the session is waiting, otherwise return nothing
            if (state == SessionState.Waiting)
                return (DateTime.UtcNow - sessionStartTime);
            return TimeSpan.Zero;
        }

        /// <summary>Calculates the connected time as a <see cref="TimeSpan"/></summary>
        /// <param name="connectedTime">Passed state that <i>may</i> contain the session connected time if already calculated</param>
        /// <param name="waitTime">Passed state that <i>may</i> contain the session wait time if already calculated</param>
        /// <param name="sessionStartTime">The session's start time</param>
        /// <param name="state">The session state</param>
        /// <returns><see cref="TimeSpan"/> representing the connected time for the session</returns>
        private static TimeSpan CalculateConnectedTime(TimeSpan? connectedTime, TimeSpan? waitTime, DateTime sessionStartTime, SessionState state)
        {
            if (connectedTime != null)
            {
                return connectedTime.Value;
            }

            // Live only while Connecting and the wait is known: elapsed time minus wait. Example:
            // start 10:00, now 10:30 and wait 5 minutes give 25 minutes.
            if (state == SessionState.Connecting && waitTime != null)
            {
                return (DateTime.UtcNow - sessionStartTime) - waitTime.Value;
            }
            return TimeSpan.Zero;
        }

        /// <summary>Calculates the connected time as a string</summary>
        /// <param name="connectedTime">Passed state that <i>may</i> contain the session connected time if already calculated</param>
        /// <param name="waitTime">Passed state that <i>may</i> contain the session wait time if already calculated</param>
        /// <param name="sessionStartTime">The session's start time</param>
        /// <param name="state">The session state</param>
        /// <returns><see cref="string"/> representing the connected time for the session</returns>
        private static string CalculateConnectedTimeString(TimeSpan? connectedTime, TimeSpan? waitTime, DateTime sessionStartTime, SessionState state)
        {
            // Same rules as CalculateConnectedTime, formatted with hh, so days are dropped.
            if (connectedTime != null)
            {
                return connectedTime.Value.ToString(@"hh\:mm\:ss");
            }

            if (state == SessionState.Connecting && waitTime != null)
            {
                return ((DateTime.UtcNow - sessionStartTime) - waitTime.Value).ToString(@"hh\:mm\:ss");
            }
            return "";
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
