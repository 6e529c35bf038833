/*
 * Copies a stored session comment and its author's full name into a flat object. The full name is
 * the first and last name joined by a space and is read through c.Expert. ModifiedAt comes from
 * UpdatedAt and stays null for a comment that was never updated.
 */
using System;
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;


namespace DataLayer.DTOs.Expert
{
    public class SessionComment
    {
        public SessionComment(Data.SessionComment c)
        {
            this.Comment = c.Comment;
            this.CommentID = c.SessionCommentID;
            this.CreatedAt = c.CreatedAt;
            this.ExpertId = c.ExpertID;
            this.ExpertFullName = c.Expert.FirstName + " " + c.Expert.LastName;
            this.ModifiedAt = c.UpdatedAt;
        }

        public int ExpertId { get; set; }
        public string ExpertFullName { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public string Comment { get; set; }
        public int CommentID { get; set; }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
