/*
 * Renders one SessionDetails object as a report in one of three formats. The plain-text report is
 * built here section by section (header, session stats, transcript, routing history and guest
 * metadata), each followed by a blank line. The PDF and HTML reports are handed to separate
 * generator classes and returned as bytes.
 */
using System.Collections.Generic;
using System.Text;
using Chime.Utils;

namespace DataLayer.DTOs.Dashboard
{
    public static class SessionDetailsExporter
    {
        public static string GenerateTextReport(SessionDetails details)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Session: " + details.SessionID);
            sb.AppendLine("Guest: " + details.SeekerDN);
            sb.AppendLine("Question: " + details.Question);
            sb.AppendLine("State: " + details.SessionState.PrettyPrint());
            sb.AppendLine("Queue: " + details.QueueName);
            sb.AppendLine("Authenticated: " + details.DomainAuthenticated);
            sb.AppendLine();
            sb.AppendLine("Session Stats:");
            sb.AppendLine("\tGuest Email: " + details.SeekerEmail);
            sb.AppendLine("\tReferring Site: " + details.ReferingSite);
            sb.AppendLine("\tAgent Assigned: " + details.ExpertFullName);
            // Format R is the RFC 1123 pattern.
            sb.AppendLine("\tSession Started: " + details.SessionStartTime.ToString("R"));
            sb.AppendLine("\tProblem Tag: " + details.ProblemTag);
            // A missing wait or connected time prints as zero in the short g format, e.g. 0:00:00.
            sb.AppendLine("\tWait Time: " + details.WaitTime.GetValueOrDefault().ToString("g"));
            sb.AppendLine("\tConnected Time: " + details.ConnectedTime.GetValueOrDefault().ToString("g"));
            sb.AppendLine("\tSession Resolved: " + details.Resolved);
            // The rating is drawn as that many stars, e.g. 4 gives four stars and a null rating
            // gives none; a negative value would make the string constructor throw.
            sb.AppendLine("\tGuest Rating: " + new string('★', details.SeekerRating.GetValueOrDefault()));
            sb.AppendLine("\tGuest Comment: " + details.SeekerComment);
            sb.AppendLine("\tSession Tags: " + details.Tags.Stringify());
            sb.AppendLine();
            sb.AppendLine("Chat Transcript:");
            foreach (var message in details.ChatMessages)
            {
                // Each message is a name-and-time line followed by its text indented one tab;
                // inner newlines are replaced so every continuation line keeps the tab.
                sb.AppendFormat("{0}: {1:T}\r\n\t{2}\r\n", message.DisplayName, message.SentTime,
                    message.StrippedMessage.Replace("\n", "\n\t"));
            }
            sb.AppendLine();
            sb.AppendLine("Routing History:");
            // Routing records sit between a start line and an end line built from the session's
            // own times; a record without a timestamp prints DateTime.MinValue.
            sb.AppendFormat("\t{0:R}\tSession Started\tGuest: {1}\r\n", details.SessionStartTime, details.SeekerDN);
            foreach (var record in details.RoutingHistory)
            {
                sb.AppendFormat("\t{0:R}\t{1}\tAgent: {2}\r\n", record.Timestamp.GetValueOrDefault(), record.DeclineReason,
                    record.ExpertName);
            }
            sb.AppendFormat("\t{0:R}\tSession Ended\r\n", details.SessionEndTime);
            sb.AppendLine();
            sb.AppendLine("Guest Metadata:");
            foreach (KeyValuePair<string, string> item in details.SeekerData)
            {
                sb.AppendFormat("\t{0} : {1}\r\n", item.Key, item.Value);
            }
            sb.AppendLine();

            return sb.ToString();
        }

        public static byte[] GeneratePdfReport(SessionDetails details)
        {
            var renderer = new PdfSessionDetailsGenerator(details);
            return renderer.Render();
        }

        public static byte[] GenerateHtmlReport(SessionDetails details, bool showPrintButton = false)
        {
            var renderer = new HtmlSessionDetailsGenerator(details) {ShowPrintButton = showPrintButton};
            return renderer.Render();
        }
    }
}
