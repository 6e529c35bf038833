/*
 * Flattens one stored session and its related rows (queue, guest, participating agents, tags,
 * comments, messages, routing records) into a serializable object. The constructor copies columns
 * and builds the child lists. FixUpWithMetaData then fills guest fields from the session's
 * metadata and names unnamed messages. AdjustDateTimes shifts every stored UTC time into a
 * viewer's zone in place, so a second call shifts the times again. ToString gives indented JSON of
 * the current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.Enums;
using Chime.Utils;
using DataLayer.DTOs.Admin;
using DataLayer.DTOs.Expert;
using Newtonsoft.Json;
using Session = DataLayer.Data.Session;

namespace DataLayer.DTOs.Dashboard
{
    /// <summary>
    /// One session with its transcript, routing history, tags and comments (session details page and its exports).
    /// </summary>
    public class SessionDetails
    {
        public SessionDetails(Session s)
        {
            SessionID = s.SessionID;
            QueueID = s.QueueID;
            QueueName = s.Queue.Name;
            // A queue without a channel leaves QueueUri null.
            QueueUri = s.Queue.Channel?.URI;
            Question = s.Question?.Questions;
            // The shown state is derived from the guest's status together with whether the session
            // ever connected.
            SessionState = SessionStateExtensions.DetermineSessionState(s.SeekerStatus, s.ConnectedTime);
            SessionStartTime = s.SessionStartTime;
            // A session with no end time gets default(DateTime), which AdjustDateTimes checks so
            // that it does not convert it.
            SessionEndTime = s.SessionEndTime.GetValueOrDefault();
            WaitTime = s.WaitTime;
            ConnectedTime = s.ConnectedTime;
            Resolved = s.Resolved;
            SeekerRating = s.Rating;
            SeekerComment = s.Comment;
            // Trim drops the joining space when one name part is empty.
            SeekerDN = (s.Seeker.FirstName + " " + s.Seeker.LastName).Trim();
            SeekerEmail = s.Seeker.Email;
            SeekerData = new SeekerDataDictionary(s.MetaData);
            // Only the first participating agent is named, in collection order; with none, the
            // name is an empty string.
            ExpertFullName = s.SessionExperts.Where(se => se.Participated)
                .Select(se => se.Expert.FirstName + " " + se.Expert.LastName).FirstOrDefault() ?? string.Empty;
            Tags = s.SessionTagJoins.Select(stj => new SessionTag(stj.SessionTag)).ToList();
            Comments = s.SessionComments.Select(c => new SessionComment(c)).ToList();
            // Messages are sorted by sent time and routing records by timestamp, so both lists
            // read in time order.
            ChatMessages = s.Messages.OrderBy(m => m.SentTime).Select(m => new ConversationMessage(m)).ToList();
            RoutingHistory = s.SessionExperts.OrderBy(se => se.Timestamp).Select(se => new ExpertAcceptDeclineRecord(se)).ToList();
        }

        public int SessionID { get; set; }
        public int QueueID { get; set; }
        public string QueueName { get; set; }
        public string QueueUri { get; set; }
        public string Question { get; set; }
        public SessionState SessionState { get; set; }
        public DateTime SessionStartTime { get; set; }
        public DateTime SessionEndTime { get; set; }
        public TimeSpan? WaitTime { get; set; }
        public TimeSpan? ConnectedTime { get; set; }
        public bool Resolved { get; set; }
        public int? SeekerRating { get; set; }
        public string SeekerComment { get; set; }
        public string SeekerDN { get; set; }
        public string SeekerEmail { get; set; }
        public bool DomainAuthenticated { get; set; }
        public string ReferingSite { get; set; }
        public string ProblemTag { get; set; }
        public string ExpertFullName { get; set; }
        public SeekerDataDictionary SeekerData { get; set; }
        public List<SessionTag> Tags { get; set; }
        public List<SessionComment> Comments { get; set; }
        public List<ConversationMessage> ChatMessages { get; set; }
        public List<ExpertAcceptDeclineRecord> RoutingHistory { get; set; }

        /// <summary>
        /// Takes the guest's name, e-mail, referring site, authentication and skill tags from the guest data, and names the
        /// lines that no agent sent by the guest's name or, for the queue's own lines, the queue's name.
        /// </summary>
        public void FixUpWithMetaData()
        {
            // A non-blank display name from the metadata overrides the name built from the guest
            // record.
            var name = SeekerData.Get(SeekerDataProps.DisplayName);
            if (!string.IsNullOrWhiteSpace(name))
            {
                SeekerDN = name;
            }
            // The stored e-mail wins; the metadata fills it only when it is blank.
            if (string.IsNullOrWhiteSpace(SeekerEmail))
            {
                SeekerEmail = SeekerData.Get(SeekerDataProps.Email);
            }
            ReferingSite = SeekerDataProps.GetReferrerUrl(SeekerData);
            DomainAuthenticated = SeekerData.Get<bool>(SeekerDataProps.DomainAuthenticated);
            // "Not Provided" stands in when no skill tags come back.
            ProblemTag = SeekerDataProps.GetSeekerSkillTags(SeekerData) ?? "Not Provided";
            // This runs after SeekerDN is settled, so guest lines pick up the metadata name. Only
            // lines with both name parts empty are renamed, using the guest's name or, if the
            // guest did not send them, the queue's name.
            foreach (var message in ChatMessages.Where(m => string.IsNullOrEmpty(m.FirstName) && string.IsNullOrEmpty(m.LastName)))
            {
                message.FirstName = message.SentBySeeker ? SeekerDN : QueueName;
            }
        }

        /// <summary>
        /// Converts the stored UTC times into the given time zone.
        /// </summary>
        public void AdjustDateTimes(TimeZoneInfo timeZone)
        {
            SessionStartTime = ToZone(SessionStartTime, timeZone);
            // The default value means no end time; converting it would turn "not ended" into a
            // real-looking time.
            if (SessionEndTime != default(DateTime))
            {
                SessionEndTime = ToZone(SessionEndTime, timeZone);
            }
            foreach (var message in ChatMessages)
            {
                message.SentTime = ToZone(message.SentTime, timeZone);
            }
            // Records without a timestamp are left as they are.
            foreach (var record in RoutingHistory.Where(r => r.Timestamp.HasValue))
            {
                record.Timestamp = ToZone(record.Timestamp.Value, timeZone);
            }
            foreach (var comment in Comments)
            {
                comment.CreatedAt = ToZone(comment.CreatedAt, timeZone);
                if (comment.ModifiedAt.HasValue)
                {
                    comment.ModifiedAt = ToZone(comment.ModifiedAt.Value, timeZone);
                }
            }
        }

        private static DateTime ToZone(DateTime utc, TimeZoneInfo timeZone)
        {
            // SpecifyKind marks the value as UTC, because ConvertTimeFromUtc rejects values whose
            // Kind is Local. Example: 14:00 into a zone at UTC+2 gives 16:00.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), timeZone);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
