/*
 * Rewrites a message's attachments for one chat session. Teams file-download entries, and other
 * non-card attachments with a content URL, are downloaded, saved as session files and replaced by
 * an attachment pointing at the session-file URL. HTML entries are dropped, and cards or
 * attachments without a URL pass unchanged. If storing one attachment fails, the error is logged
 * and the original is kept, so the result has one entry per non-HTML input, in input order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;
using DataLayer;
using log4net;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using System.Web;
using Newtonsoft.Json.Linq;

namespace QueueBot.Teams
{
    /// <summary>
    /// Stores the files and images a participant sends as session files, so that the other participants
    /// (and the transcript) get them through Chime's GetSessionFile link; cards pass unchanged.
    /// </summary>
    public class AttachmentHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string TeamsFileDownloadInfo = "application/vnd.microsoft.teams.file.download.info";
        /// <summary>
        /// One HttpClient is shared by all instances.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        private readonly int _sessionId;

        public AttachmentHandler(int sessionId)
        {
            _sessionId = sessionId;
        }

        public async Task<List<Attachment>> HandleAttachments(BotChatMessage msg, List<Attachment> attachments, MicrosoftAppCredentials credentials)
        {
            var result = new List<Attachment>();
            // A null list yields an empty result.
            foreach (var attachment in attachments ?? new List<Attachment>())
            {
                // HTML entries are left out of the result entirely.
                if (attachment.ContentType == "text/html")
                {
                    continue;
                }

                try
                {
                    if (attachment.ContentType == TeamsFileDownloadInfo)
                    {
                        // The file's URL is read from the content's downloadUrl, and it is fetched
                        // without credentials.
                        var downloadUrl = JToken.FromObject(attachment.Content)["downloadUrl"]?.ToString();
                        result.Add(await StoreFile(downloadUrl, attachment.Name, null));
                    }
                    else if (!string.IsNullOrEmpty(attachment.ContentUrl) && attachment.ContentType?.StartsWith("application/vnd.microsoft.card") != true)
                    {
                        // Cards are excluded here, so a card that has a content URL falls through
                        // and is passed on as is. Nameless files are stored as "attachment".
                        result.Add(await StoreFile(attachment.ContentUrl, attachment.Name ?? "attachment", credentials));
                    }
                    else
                    {
                        result.Add(attachment);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Session {_sessionId}: unable to store attachment {attachment.Name} from {msg?.From}", ex);
                    // On any failure the original attachment is passed on, so the message is never
                    // left without it.
                    result.Add(attachment);
                }
            }

            return result;
        }

        private async Task<Attachment> StoreFile(string url, string name, MicrosoftAppCredentials credentials)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // The bot's bearer token is attached only when credentials are given and the URL
                // is https, so a plain http URL never receives it.
                if (credentials != null && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await credentials.GetTokenAsync());
                }

                using (var response = await Http.SendAsync(request))
                {
                    // A non-success status throws here, and HandleAttachments catches it and falls
                    // back to the original attachment.
                    response.EnsureSuccessStatusCode();
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        // Keeps only the last path segment of the name, e.g. "docs/report.pdf"
                        // becomes "report.pdf".
                        var fileName = Path.GetFileName(name);
                        var fileId = SessionFileUtilities.SaveSessionFile(_sessionId, fileName, stream);
                        Log.Debug($"Session {_sessionId}: stored attachment {fileName} as session file {fileId}");
                        // The MIME type is inferred from the file name's extension, and the new
                        // attachment carries no inline content, only the session-file URL.
                        return new Attachment(MimeMapping.GetMimeMapping(fileName), SessionFileUtilities.GetSessionFileUrl(fileId), null, fileName);
                    }
                }
            }
        }
    }
}
