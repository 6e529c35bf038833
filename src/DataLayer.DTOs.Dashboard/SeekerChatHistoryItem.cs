/*
 * Turns one session into a row of a guest's chat history: queue id, name and channel URI, the
 * question, start time, outcome fields and the session state both as enum and as text, printed as
 * indented JSON.
 */
using System;
using Chime.Enums;
using SessionState = Chime.Enums.SessionState;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Dashboard
{
    public class SeekerChatHistoryItem
    {
        public SeekerChatHistoryItem(Session s)
        {
            queueID = s.QueueID;
            // Follows the Queue, Channel and Question navigation objects, which must all be loaded
            // or a NullReferenceException is thrown.
            queueURI = s.Queue.Channel.URI;
            sessionID = s.SessionID;
            question = s.Question.Questions;
            sessionStartTime = s.SessionStartTime;
            queueName = s.Queue.Name;
            resolved = s.Resolved;
            rating = s.Rating;
            comment = s.Comment;
            webChat = s.IsWebSeeker;
            state = (SessionState) s.SeekerStatus;
            // Enum ToString gives the member name, or the number itself when SeekerStatus matches
            // no member.
            stateString = state.ToString();
        }

        public int queueID { get; set; }
        public string queueURI { get; set; }
        public string queueName { get; set; }
        public DateTime sessionStartTime { get; set; }
        public int sessionID { get; set; }
        public string question { get; set; }
        public bool resolved { get; set; }
        public int? rating { get; set; }
        public string comment { get; set; }
        public bool? webChat { get; set; }
        public SessionState state { get; set; }
        public string stateString { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
