/*
 * Holds one flat session row for listings. It is built either from a session or from one expert's
 * participation in it. The Session constructor takes the first participating expert's name, leaves
 * SessionExpertID null and sets no tags. The SessionExpert constructor uses that expert's name and
 * ID and the session's distinct tags. SessionTags and SessionState are computed each time they are
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.ComponentModel.DataAnnotations;
using Chime.Enums;
using System.Collections;
using DataLayer.Data;

namespace DataLayer.DTOs
{
    public class SessionDetailsTemp
    {
        /// <summary>
        /// SeekerStatus and ConnectedTime together decide SessionState.
        /// </summary>
        public int SeekerStatus { get; set; }

        public TimeSpan? ConnectedTime { get; set; }

        public TimeSpan? WaitTime { get; set; }

        public string sessionExpert { get; set; }

        /// <summary>
        /// No constructor here sets this list, so it stays null unless a caller assigns it.
        /// </summary>
        public List<string> SessionExperts { get; set; }

        public int? SessionExpertID { get; set; }

        public int SessionID { get; set; }

        public DateTime SessionStartTime { get; set; }

        public string seekerName { get; set; }

        public string Question { get; set; }

        public string SessionsGUID { get; set; }

        public int SeekerID { get; set; }

        public string SeekerEmail { get; set; }

        public string metaData { get; set; }

        public int? Rating { get; set; }

        public string SeekerComment { get; set; }

        public double? GuestCommentSentimentScore { get; set; }

        public double? GuestAggregateSentimentScore { get; set; }

        public double? AgentAggregateSentimentScore { get; set; }

        /// <summary>
        /// Backing data for SessionTags. Every constructor sets it, which the SessionTags getter
        /// relies on.
        /// </summary>
        internal IEnumerable<string> sessionTags { get; set; }

        public int QueueID { get; set; }

        public string QueueName { get; set; }

        public string SessionTags
        {
            get
            {
                // Appends each tag and a comma. For example, ["a","b"] gives "a,b,", which is
                // trimmed to "a,b".
                var addedTags = sessionTags.Aggregate("", (current, tag) => current + (tag + ","));
                // No tags gives "Not Provided". A list holding a single empty tag gives ",", which
                // trims to an empty string instead.
                addedTags = string.IsNullOrEmpty(addedTags) ? "Not Provided" : addedTags.TrimEnd(',');
                return addedTags;
            }
        }

        public bool Resolved { get; set; }

        public Chime.Enums.SessionState SessionState
        {
            get
            {
                // Derived from the status and connected time on every read, so it reflects any
                // later change to either property.
                return SessionStateExtensions.DetermineSessionState(this.SeekerStatus, this.ConnectedTime);
            }
        }

        //True if this is a web seeker
        public bool Webseeker { get; set; }

        public DateTime? SessionEndTime { get; set; }

        public int? RolledOverTo { get; set; }

        public SessionDetailsTemp()
        {
            sessionTags = new List<string>();
        }

        /// <summary>
        /// This one generates really bad SQL 
        /// </summary>
        /// <param name="s"></param>
        [Obsolete("This generates really gnarly slow SQL")]
        public SessionDetailsTemp(Data.Session s)
        {
            this.SeekerStatus = s.SeekerStatus;
            this.ConnectedTime = s.ConnectedTime;
            this.WaitTime = s.WaitTime;
            // The first participating expert in enumeration order. This is null when no expert
            // participated.
            this.sessionExpert = s.SessionExperts.Where(se => se.Participated).Select(se => se.Expert.FirstName + " " + se.Expert.LastName).FirstOrDefault();
            this.SessionID = s.SessionID;
            this.SessionStartTime = s.SessionStartTime;
            this.SessionEndTime = s.SessionEndTime;
            
            //format seekerName
            this.seekerName = s.Seeker.GetSeekerName();
            this.Question = s.Question.Questions;
            this.SessionsGUID = s.SessionsGUID;
            this.SeekerID = s.SeekerID;
            this.SeekerEmail = s.Seeker.Email;
            this.metaData = s.MetaData;
            this.Rating = s.Rating;
            // No tags are loaded in this constructor, so SessionTags reads "Not Provided" unless
            // the internal property is set later.
            sessionTags = new List<string>();
            QueueID = s.QueueID;
            this.SeekerComment = s.Comment;
            this.GuestCommentSentimentScore = s.GuestCommentSentimentScore;
            this.GuestAggregateSentimentScore = s.GuestAggregateSentimentScore;
            this.AgentAggregateSentimentScore = s.AgentAggregateSentimentScore;
            this.Resolved = s.Resolved;
            // A null IsWebSeeker is treated as false.
            this.Webseeker = s.IsWebSeeker.GetValueOrDefault();
            // RolledOverTo holds the ID of the queue the session was transferred to, taken from
            // TransferedToQueueID.
            this.RolledOverTo = s.TransferedToQueueID;
        }

        /// <summary>
        /// This one generates nicer, cleaner SQL
        /// </summary>
        /// <param name="se"></param>
        public SessionDetailsTemp(Data.SessionExpert se)
        {
            this.SeekerStatus = se.Session.SeekerStatus;
            this.ConnectedTime = se.Session.ConnectedTime;
            this.WaitTime = se.Session.WaitTime;
            // The name and ID come from this participation row, whether or not the expert
            // participated.
            this.sessionExpert = se.Expert.FirstName + " " + se.Expert.LastName;
            this.SessionExpertID = se.ExpertID;
            this.SessionID = se.Session.SessionID;
            this.SessionStartTime = se.Session.SessionStartTime;
            this.SessionEndTime = se.Session.SessionEndTime;
            this.seekerName = se.Session.Seeker.GetSeekerName();
            this.Question = se.Session.Question.Questions;
            this.SessionsGUID = se.Session.SessionsGUID;
            this.SeekerID = se.Session.SeekerID;
            this.SeekerEmail = se.Session.Seeker.Email;
            this.metaData = se.Session.MetaData;
            this.Rating = se.Session.Rating;
            // Distinct is not materialized here. The query is enumerated each time SessionTags is
            // read.
            this.sessionTags = se.Session.SessionTagJoins.Select(stj => stj.SessionTag.Tag).Distinct();
            this.QueueID = se.Session.QueueID;
            this.SeekerComment = se.Session.Comment;
            this.GuestCommentSentimentScore = se.Session.GuestCommentSentimentScore;
            this.GuestAggregateSentimentScore = se.Session.GuestAggregateSentimentScore;
            this.AgentAggregateSentimentScore = se.Session.AgentAggregateSentimentScore;
            this.Resolved = se.Session.Resolved;
            // As in the other constructor, a null IsWebSeeker is read as false.
            this.Webseeker = se.Session.IsWebSeeker.GetValueOrDefault();
            this.RolledOverTo = se.Session.TransferedToQueueID;
        }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
