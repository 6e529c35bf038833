/*
 * Reads a session's messages ordered by send time and names each sender: the agent's first and
 * last name, else the trimmed seeker name for guest messages, else the sender URI. The query is
 * materialised before the projection, so names are built in memory, not in SQL.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer.Data;
using DataLayer.DTOs;

namespace DataLayer
{
    /// <summary>
    /// Chat transcript of a session for the export API.
    /// </summary>
    public static class ChatData
    {
        public static List<ChatMessage> GetSessionChatMessages(int sessionId)
        {
            using (var db = DataExtensions.GetContext())
            {
                return db.Messages.ForSession(sessionId).OrderBy(m => m.SentTime).ToList()
                    .Select(m => new ChatMessage
                    {
                        SenderName = m.SessionExpert != null
                            ? m.SessionExpert.Expert.FirstName + " " + m.SessionExpert.Expert.LastName
                            : m.SentBySeeker ? (m.Session.Seeker.FirstName + " " + m.Session.Seeker.LastName).Trim() : m.SenderURI,
                        Message = m.Message1,
                        MessageSentTime = m.SentTime
                    }).ToList();
            }
        }
    }
}
