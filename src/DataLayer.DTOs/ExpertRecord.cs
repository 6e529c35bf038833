/*
 * A read-only snapshot of a Data.Expert for output, copied field by field in the constructor;
 * ToString gives indented JSON. Only ChatsToday and BestMatchTags can be set afterwards.
 */
using DataLayer.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DataLayer.DTOs
{
    public class ExpertRecord
    {
        public ExpertRecord (Data.Expert e)
        {
            this.IsAdmin = e.IsAdmin;
            this.MaxChatsDay = e.MaxConversationsDay;
            this.MaxConcurrent = e.MaxConcurrent;
            this.FirstName = e.FirstName;
            this.LastName = e.LastName;
            this.Email = e.Email;
            this.ID = e.ExpertID;
            this.LoginName = e.LoginName;
            // Starts as an empty list rather than null, so callers can add tags directly;
            // ChatsToday stays 0 until it is set.
            this.BestMatchTags = new List<string>();
            this.Uri = e.URI;
            this.Guid = e.GUID;
        }

        public string Uri { get; }
        public Guid Guid { get; }
        public bool IsAdmin { get; }
        public int MaxChatsDay { get; }
        public int MaxConcurrent { get; }
        public string FirstName { get; }
        public string LastName { get; }
        public string Email { get; }
        public int ID { get; }
        public int ChatsToday { get; set; }
        public List<string> BestMatchTags { get; set; }
        public string LoginName { get; }

        public override string ToString ()
        {
            return JsonConvert.SerializeObject (this, Formatting.Indented);
        }
    }
}
