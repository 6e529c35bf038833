/*
 * Captures a finished chat session for the event queue: ids, final state, timings, seeker contact
 * details and seeker data, plus a rating link built from the session guid. All properties are
 * get-only, so they are fixed at construction, and LanguageCode is worked out from the seeker data
 * on each read.
 */
namespace DataLayer.Eventing
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Web;
    using Chime.Enums;
    using Chime.Settings;
    using Chime.Utils;

    /// <summary>
    /// Raised via the event queue when a seeker's chat session ends
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.SpacingRules", "SA1009:ClosingParenthesisMustBeSpacedCorrectly", Justification = "Reviewed. Suppression is OK here.")]
    [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1642:ConstructorSummaryDocumentationMustBeginWithStandardText", Justification = "Reviewed. Suppression is OK here.")]
    public sealed class SessionEndedEventArgs
        : EventArgs
    {
        public int SessionID { get; }

        public int QueueID { get; }

        public SessionState State { get; }

        public DateTime SessionStartTimeUtc { get; }

        public TimeSpan WaitTime { get; }

        public TimeSpan ConnectedTime { get; }

        public string SeekerEmailAddress { get; }

        public string SeekerFullName { get; }

        public bool SeekerRequestedEmailTranscript { get; }

        public string FeedbackUrl { get; }

        public Dictionary<string, string> SeekerData { get; }

        /// <summary>
        /// seeker is dereferenced here, so it must be non-null; waitTime and connectedTime are
        /// stored exactly as given.
        /// </summary>
        public SessionEndedEventArgs(int sessionId, string sessionGuid, int queueId, DateTime sessionStartTimeUtc, TimeSpan waitTime, TimeSpan connectedTime, SessionState state, ISeeker seeker, bool transcriptRequested)
        {
            this.SessionID = sessionId;

            this.QueueID = queueId;

            this.State = state;

            this.SessionStartTimeUtc = sessionStartTimeUtc;

            this.WaitTime = waitTime;

            this.ConnectedTime = connectedTime;

            this.SeekerEmailAddress = seeker.Email;
            this.SeekerFullName = seeker.SeekerDN;
            this.SeekerRequestedEmailTranscript = transcriptRequested;

            // Joins the configured scheme, the FQDN and the guest rating route; "/" in the guid
            // becomes "_" before URL-encoding, so "a+b/c=" ends as "a%2bb_c%3d".
            this.FeedbackUrl = ChimeSettings.WebServer.PreferredUriScheme +
                               ChimeSettings.WebServer.GetFQDN() +
                               "/Chime/#!/guest/rate-session/" +
                               HttpUtility.UrlEncode(sessionGuid.Replace("/", "_"));

            // Taken once here from the seeker; LanguageCode looks its locale up in this
            // dictionary.
            this.SeekerData = seeker.GetSeekerData();
        }

        /// <summary>
        /// Returns the "locale" entry whenever the key exists, even if its value is empty; only a
        /// missing key falls back to "en-US".
        /// </summary>
        public string LanguageCode
        {
            get
            {
                string languageCode;
                if (this.SeekerData.TryGetValue("locale", out languageCode))
                {
                    return languageCode;
                }
                else
                {
                    return "en-US";
                }
            }
        }
    }
}
