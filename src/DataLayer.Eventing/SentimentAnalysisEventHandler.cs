/*
 * Scores sentiment of chat text through a text analytics service and stores the scores, driven by
 * events from the shared event queue. The constructor snapshots the endpoint and key, Initialize
 * keeps that snapshot in step with settings changes, and BindCallbacks wires three handlers for
 * ended sessions, guest rating comments and single messages. Each handler checks the queue's text
 * analytics options, calls TextAnalyticsService.GetSentiment and saves the result through
 * SentimentData. Service error responses are counted by HandleFailure; after MaxErrors of them a
 * notification goes out and every handler stops calling the service until a success or a settings
 * change clears the count.
 */
namespace DataLayer.Eventing
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;
    using Chime.Settings;
    using Chime.Utils;
    using DataLayer.Data;
    using DataLayer.TextAnalytics;
    using log4net;
    using Microsoft.Azure.CognitiveServices.Language.TextAnalytics.Models;

    [SuppressMessage("StyleCop.CSharp.SpacingRules", "SA1027:UseTabsCorrectly", Justification = "Reviwed. Suppression is OK here.")]
    public class SentimentAnalysisEventHandler :
        ChimeEventHandler
    {
        /// <summary>
        /// Snapshot of the configured key and endpoint; every handler reads these rather than
        /// ChimeSettings directly.
        /// </summary>
        private string _textAnalyticsSubscriptionKey;
        private string _textAnalyticsEndpoint;
        /// <summary>
        /// Shared by all three handlers: the count of error responses since the last success or
        /// settings change, and whether the notification has gone out, which also blocks all
        /// further calls.
        /// </summary>
        private int _errorCount = 0;
        private const int MaxErrors = 3;
        private bool _sentErrorNotification = false;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public SentimentAnalysisEventHandler() 
        {
            this._textAnalyticsSubscriptionKey = ChimeSettings.TextAnalytics.TextAnalyticsSubscriptionKey;
            this._textAnalyticsEndpoint = ChimeSettings.TextAnalytics.TextAnalyticsEndpoint;
        }

        public override Task<bool> Initialize()
        {
            // Clears the error state only when the endpoint or key actually differ from the
            // snapshot, then refreshes the snapshot either way, so a stopped handler resumes once
            // the settings are changed.
            ChimeSettings.SettingsChanged += delegate (object sender, EventArgs args)
            {
                if (ChimeSettings.TextAnalytics.TextAnalyticsEndpoint != this._textAnalyticsEndpoint ||
                  ChimeSettings.TextAnalytics.TextAnalyticsSubscriptionKey != this._textAnalyticsSubscriptionKey)
                {
                    ResetErrors();
                }

                this._textAnalyticsEndpoint = ChimeSettings.TextAnalytics.TextAnalyticsEndpoint;
                this._textAnalyticsSubscriptionKey = ChimeSettings.TextAnalytics.TextAnalyticsSubscriptionKey;
            };

            return Task.FromResult(true);
        }

        /// <summary>
        /// Called after every stored score as well, so the error count covers only errors since the
        /// last success: fail, fail, succeed, fail leaves it at 1.
        /// </summary>
        private void ResetErrors()
        {
            this._errorCount = 0;
            this._sentErrorNotification = false;
        }

        /// <summary>
        /// Initialize and BindCallbacks are separate steps; without Initialize the snapshot never
        /// refreshes, and the error state then clears only on a successful call.
        /// </summary>
        public override void BindCallbacks()
        {
            EventQueue.Instance.RegisterCallback<GuestRatingSubmittedEvent>(this.OnGuestRatingSubmitted);
            EventQueue.Instance.RegisterCallback<MessageReceivedEventArgs>(this.OnMessageRecieved);
            EventQueue.Instance.RegisterCallback<SessionEndedEventArgs>(this.OnSessionEnded);
        }

        /// <summary>
        /// Async void, so nothing awaits it; every exception is caught inside and logged or counted
        /// instead of escaping.
        /// </summary>
        private async void OnSessionEnded(SessionEndedEventArgs e)
        {
            try
            {
                QueueTextAnalytics taSettings = QueueTextAnalytics.GetTextAnalyticsForQueue(e.QueueID);

                // Guest text is scored before agent text, and both sit in one try, so an error
                // response on the guest call skips the agent call as well.
                if (taSettings.EnableAfterChatGuestMsgSentiment && !this._sentErrorNotification)
                {
                    Log.Debug($"Getting sentiment rating for conversation: {e.SessionID}");

                    string subscriptionKey = this._textAnalyticsSubscriptionKey;
                    string endpoint = this._textAnalyticsEndpoint;
                    // All of the seeker's messages in the session joined into one text, scored in
                    // a single call with the session's language code.
                    string concatText = ConcatnatedMessages(e.SessionID, true);

                    TextAnalyticsService textAnalyticsService = new TextAnalyticsService();
                    var score = await textAnalyticsService.GetSentiment(subscriptionKey, endpoint, concatText, e.LanguageCode);
                    SentimentData.Instance.AddGuestAggregateSentimentScore(e.SessionID, score);
                    this.ResetErrors();
                }

                if (taSettings.EnableAfterChatAgentMsgSentiment && !this._sentErrorNotification)
                {
                    Log.Debug($"Getting sentiment rating for conversation: {e.SessionID}");

                    string subscriptionKey = this._textAnalyticsSubscriptionKey;
                    string endpoint = this._textAnalyticsEndpoint;
                    // false selects the agent's messages instead of the seeker's.
                    string concatText = ConcatnatedMessages(e.SessionID, false);

                    TextAnalyticsService textAnalyticsService = new TextAnalyticsService();
                    var score = await textAnalyticsService.GetSentiment(subscriptionKey, endpoint, concatText, e.LanguageCode);
                    SentimentData.Instance.AddAgentAggregateSentimentScore(e.SessionID, score);
                    this.ResetErrors();
                }
            }
            catch (Microsoft.Azure.CognitiveServices.Language.TextAnalytics.Models.ErrorResponseException erex)
            {
                this.HandleFailure(erex);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        private void HandleFailure(ErrorResponseException erex)
        {
            // Logs the endpoint, the request method and URI, and the response status and reason
            // before counting the failure.
            Log.Error($"Error making request to text analytics endpoint {_textAnalyticsEndpoint}\r\n" +
                $"{erex.Request.Method.Method} {erex.Request.RequestUri}\r\n" +
                $"{erex.Response.StatusCode} {erex.Response.ReasonPhrase}", erex);
            this._errorCount++;
            // With MaxErrors at 3, the third counted failure sends the notification; the flag is
            // set even if sending fails, so the handlers stop calling the service either way.
            if (this._errorCount >= SentimentAnalysisEventHandler.MaxErrors)
            {
                try
                {
                    ErrorNotifier.SendErrorNotification("Invalid Text Analytics Settings", $"Error calling text analytics endpoint {_textAnalyticsEndpoint}: {erex.Message}");
                }
                catch (Exception ex)
                {
                    Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                }

                this._sentErrorNotification = true;
            }
        }

        /// <summary>
        /// Keeps messages whose SentBySeeker equals isSeeker and appends each StrippedMessage plus
        /// a space, e.g. "hi" and "thanks" give "hi thanks "; no matching messages give an empty
        /// string.
        /// </summary>
        private string ConcatnatedMessages(int sessionId, bool isSeeker)
        {
            var messageList = ExpertData.Instance.GetSessionMessages(sessionId);
            StringBuilder strBuild = new StringBuilder();
            foreach (var msg in messageList)
            {
                if (msg.SentBySeeker == isSeeker)
                {
                    strBuild.Append($"{msg.StrippedMessage} ");
                }
            }

            return strBuild.ToString();
        }

        /// <summary>
        /// Scores the free-text comment sent with a guest rating and stores it against the session.
        /// </summary>
        private async void OnGuestRatingSubmitted(GuestRatingSubmittedEvent e)
        {
            try
            {
                var taSettings = QueueTextAnalytics.GetTextAnalyticsForQueue(e.QueueId);

                if (taSettings.EnableSentimentAnalysisForGuestComments && !this._sentErrorNotification)
                {
                    Log.Debug($"Getting sentiment rating for comment on session: {e.SessionId}");

                    string subscriptionKey = this._textAnalyticsSubscriptionKey;
                    string endpoint = this._textAnalyticsEndpoint;
                    TextAnalyticsService textAnalyticsService = new TextAnalyticsService();
                    // This inner catch takes every exception from the service call,
                    // ErrorResponseException included, so failures here are logged but not counted
                    // by HandleFailure.
                    try
                    {
                        var score = await textAnalyticsService.GetSentiment(subscriptionKey, endpoint, e.Comment, e.LanguageCode);
                        SentimentData.Instance.AddGuestCommentSentimentScore(e.SessionId, score);
                        this.ResetErrors();
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception in {ex.TargetSite.Name}", ex);
                    }
                }
            }
            catch (Microsoft.Azure.CognitiveServices.Language.TextAnalytics.Models.ErrorResponseException erex)
            {
                this.HandleFailure(erex);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Scores each chat message as it arrives, keyed by message id; nothing is scored when
        /// DoNotLogMessages is set.
        /// </summary>
        public async void OnMessageRecieved(MessageReceivedEventArgs e)
        {
            try
            {
                if (!ChimeSettings.DB.DoNotLogMessages && !this._sentErrorNotification)
                {
                    var taSettings = QueueTextAnalytics.GetTextAnalyticsForQueue(e.QueueId);

                    string subscriptionKey = this._textAnalyticsSubscriptionKey;
                    string endpoint = this._textAnalyticsEndpoint;
                    TextAnalyticsService textAnalyticsService = new TextAnalyticsService();

                    var localeCode = string.Empty;
                    using (QMLyncDataContext db = DataExtensions.GetContext())
                    {
                        // The locale comes from the session's stored metadata rather than from the
                        // event, falling back to "en-US".
                        localeCode = SentimentAnalysisEventHandler.GetLocaleCodeFromSession(db.GetSession(e.SessionId));
                    }

                    switch (e.SenderType)
                    {
                        // Single agent and guest messages are gated by the same after-chat options
                        // that OnSessionEnded uses, and other sender types are ignored.
                        case MessageSenderType.Agent:
                            if (taSettings.EnableAfterChatAgentMsgSentiment)
                            {
                                Log.Debug($"Getting sentiment rating for agent message: {e.Message}");

                                var score = await textAnalyticsService.GetSentiment(subscriptionKey, endpoint, e.Message, localeCode);
                                SentimentData.Instance.AddMessageSentimentScore(e.MessageId, score);
                                this.ResetErrors();
                            }

                            break;

                        case MessageSenderType.Guest:
                            if (taSettings.EnableAfterChatGuestMsgSentiment)
                            {
                                Log.Debug($"Getting sentiment rating for seeker message: {e.Message}");

                                var score = await textAnalyticsService.GetSentiment(subscriptionKey, endpoint, e.Message, localeCode);
                                SentimentData.Instance.AddMessageSentimentScore(e.MessageId, score);
                                this.ResetErrors();
                            }

                            break;
                    }
                }
            }
            catch (Microsoft.Azure.CognitiveServices.Language.TextAnalytics.Models.ErrorResponseException erex)
            {
                this.HandleFailure(erex);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        /// <summary>
        /// Reads the "locale" entry from the session's metadata; both a missing entry and an empty
        /// value give "en-US".
        /// </summary>
        private static string GetLocaleCodeFromSession(Session session)
        {
            SeekerDataDictionary seekerData = new SeekerDataDictionary(session.MetaData);
            string result = seekerData.Get("locale");

            if (string.IsNullOrEmpty(result))
            {
                result = "en-US";
            }

            return result;
        }

        public override void Dispose()
        {
        }
    }
}
