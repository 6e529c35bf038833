/*
 * Builds the email transcript of a finished chat session. It loads the messages from DashboardData
 * and builds a subject from the start time. That time uses the seeker's own UTC offset when one is
 * known and the server's local time otherwise. A duplicated opening message is dropped, and then a
 * plain-text body and an HTML body are rendered from the same list. Both are attached as alternate
 * views with a logo. Each message's sender label comes from DetermineSender, which checks the
 * expert list, then the queue, then the directory. The HTML body is poured into a template file
 * through CsQuery selectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using CsQuery;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Expert;
using DataLayer.Eventing;
using log4net;
using Chime.DirectoryServices;
using Chime.Enums;
using QueueBot.Base;
using QueueBot.Interfaces;

namespace QueueBot.Core
{
    public class ChatTranscriptFormatter
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// This is a relative path, so it resolves against the process's current directory, as does
        /// the logo path below.
        /// </summary>
        private const string DefaultTemplate = "EmailTemplates/defaultTranscript.html";

        private IExpertList ExpertList { get; }
        private string QueueName { get; }

        public ChatTranscriptFormatter(string queueName, IExpertList expertList)
        {
            QueueName = queueName;
            ExpertList = expertList;
        }

        public MailMessage GenerateTranscript(string recipient, SessionEndedEventArgs e)
        {
            var conversation = DashboardData.Instance.GetSessionDetails(e.SessionID).ChatMessages;

            string chatTime = $"Chat conversation with {QueueName} at {e.SessionStartTimeUtc.ToLocalTime():MMM dd yyyy hh:mm:ss tt} {TimeZoneInfo.Local.DisplayName}";

            // seekerOffsetMinutes is read as minutes from UTC. If the key is missing or not a
            // number, the server-local subject above is kept.
            if (e.SeekerData.TryGetValue("seekerOffsetMinutes", out string offset)
                && double.TryParse(offset, out double offsetMinutes))
            {
                TimeSpan tz = TimeSpan.FromMinutes(offsetMinutes);
                // TimeSpan formatting drops the sign, so the prefix supplies it. For "-300", tz is
                // -5h, which gives "UTC-05:00", and a 15:00 UTC start is shown as 10:00. An offset
                // of 0 gives "UTC-00:00".
                string tzStr = (tz > TimeSpan.Zero ? "UTC+" : "UTC-") + tz.ToString("hh\\:mm");
                chatTime = $"Chat conversation with {QueueName} at {e.SessionStartTimeUtc.AddMinutes(offsetMinutes):MMM dd yyyy hh:mm:ss tt} {tzStr}";
            }
            
            MailMessage email = new MailMessage
            {
                Subject = chatTime
            };

            //Drop a duplicated opening message
            if (conversation.Count >= 2)
            {
                // Only the text of the first two messages is compared. The second one is removed
                // from the list returned by GetSessionDetails, and both bodies then use that
                // shortened list.
                if (conversation[0].Message == conversation[1].Message)
                    conversation.RemoveAt(1);
            }

            string textBody = GenerateTextBody(e, chatTime, conversation);
            string htmlBody = GenerateHtmlBody(e, chatTime, conversation);

            EmailHelper.AddAlternateViews(email, textBody, htmlBody, "EmailTemplates/logo.png");

            email.To.Add(recipient);

            return email;
        }

        private string GenerateTextBody(SessionEndedEventArgs e, string summary,
            List<ConversationMessage> conversation)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine($"Chat session {e.SessionID}");
            sb.AppendLine(summary);
            sb.AppendLine();
            sb.AppendLine("You can provide feedback on this chat experience at: " + e.FeedbackUrl);
            
            // A zero offset covers three cases: the key is absent, the value is unparsable, or the
            // value is 0. All three fall back to server local time for the per-message times.
            TimeSpan offset = TimeSpan.Zero;
            if (e.SeekerData.TryGetValue("seekerOffsetMinutes", out string tz)
                && double.TryParse(tz, out double offsetMinutes))
            {
                offset = TimeSpan.FromMinutes(offsetMinutes);
            }

            foreach (var msg in conversation.OrderBy(m => m.SentTime))
            {
                // The seeker/agent flag is discarded here because the plain-text body has no
                // styling.
                string from = DetermineSender(e.SeekerFullName, msg, out bool _);
                string msgText = msg.Message;
                string msgTime = (offset == TimeSpan.Zero) ? msg.SentTime.ToLocalTime().ToString("hh:mm:ss tt") : msg.SentTime.Add(offset).ToString("hh:mm:ss tt");
                sb.Append(msgTime + " - " + from + ": " + msgText + "\n");
            }

            return sb.ToString();
        }

        private string GenerateHtmlBody(SessionEndedEventArgs e, string summary, List<ConversationMessage> conversation)
        {
            string seeker = e.SeekerFullName;

            TimeSpan offset = TimeSpan.Zero;
            if (e.SeekerData.TryGetValue("seekerOffsetMinutes", out string tz)
                && double.TryParse(tz, out double offsetMinutes))
            {
                offset = TimeSpan.FromMinutes(offsetMinutes);
            }

            StringBuilder html = new StringBuilder();
            ConversationMessage.RenderCards(conversation);
            foreach (var msg in conversation.OrderBy(m => m.SentTime))
            {
                string from = DetermineSender(seeker, msg, out bool isSeeker);
                string msgText = msg.Message;
                // The sender prefix is stripped up to the first colon, so "Alice: hi" becomes "
                // hi" with its leading space kept. Split with a limit of 2 always returns at least
                // one element, so text with no colon stays whole.
                if (msgText.StartsWith(from))
                {
                    msgText = msgText.Split(new char[]{':'},2).LastOrDefault() ?? msgText;
                }
                string msgTime = (offset == TimeSpan.Zero) ? msg.SentTime.ToLocalTime().ToString("hh:mm:ss tt") : msg.SentTime.Add(offset).ToString("hh:mm:ss tt");
                // The span class, seekerName or agentName, lets the template style the two sides
                // differently. The message text is appended as-is into the markup.
                html.Append("<p>" + msgTime + " - " + $"<span class='{(isSeeker ? "seekerName" : "agentName")}'>" + from + "</span>: " + msgText + "</p>");
            }

            return FillHtmlTemplate(e.SessionID, seeker, summary, html.ToString(), e.FeedbackUrl);
        }

        private static string FillHtmlTemplate(int sessionID, string seekerName, string summary, string body, string feedbackUrl)
        {
            // The template is read and parsed from disk on every call. Text() sets plain text,
            // while Html() inserts the built body as markup.
            var doc = (CQ)File.ReadAllText(DefaultTemplate);
            doc["#username-header"].Text("Hi " + seekerName);
            doc["#sessionId"].Text($"Chat session {sessionID}");
            doc["#content-body"].Html(body);
            doc["#chat-summary"].Text(summary);
            doc["#rateSession"].Attr("href",feedbackUrl);

            return doc.Render();
        }

        /// <summary>
        /// The seeker's name and isSeeker=true are the defaults. A known expert gives its ExpertDN;
        /// if the lookup returns null, the seeker name is kept but isSeeker is still false. A
        /// non-empty URI on a message not sent by the seeker is labelled with the queue name.
        /// Anything else is looked up in the directory by SIP URI, and a blank result keeps the
        /// seeker name.
        /// </summary>
        private string DetermineSender(string seekerName, ConversationMessage msg, out bool isSeeker)
        {
            string sender = seekerName;
            isSeeker = true;

            try
            {
                if (ExpertList.Contains(msg.SenderURI))
                {
                    isSeeker = false;
                    IExpert expert = ExpertList[msg.SenderURI];
                    if (expert != null)
                    {
                        sender = expert.ExpertDN;
                    }
                }
                else if (!string.IsNullOrEmpty(msg.SenderURI) && !msg.SentBySeeker)
                {
                    sender = QueueName;
                    isSeeker = false;
                }
                else
                {

                    string name = ADHelper.Get().GetUserProperty(msg.SenderURI, NameProperty.SipUri, NameProperty.DisplayName);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        sender = name;
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so the caller still gets whatever sender
                // and isSeeker were set before the failure.
                Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}\r\n{nameof(seekerName)}={seekerName}\r\nSenderUri={msg.SenderURI}\r\nMsg ID={msg.MsgID}",ex);
            }

            return sender;
        }
    }
}
