/*
 * Receives Bot Framework activities over HTTP and routes each one to a running queue process over
 * IPC, and also lets agents read and post into sessions. Messages parses the body, checks the JWT
 * unless the request is a local ChimeHttp call, drops stale activities, counts traffic and keeps
 * only message and conversationUpdate activities. It then hands off to HandleMessage, which picks
 * the queue from the route, from the recipient id matched against cached queue credentials, or
 * from QueueConnectionMap. When the target queue process is down, a background offline reply is
 * sent and an InvalidOperationException surfaces as 400. SendAsAgent and TransferChat build
 * activities and feed them back through HandleMessage.
 */
using Chime;
using ChimeSH.WebClientHub;
using DataLayer;
using DataLayer.DTOs.Alert;
using DataLayer.DTOs.Queue;
using log4net;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using Microsoft.Bot.Schema.Teams;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Nancy.Owin;
using Nancy.Security;
using Newtonsoft.Json;
using QueueBot;
using QueueBot.Base;
using QueueBot.Core;
using QueueBot.Core.TextResources;
using QueueBot.Interfaces;
using QueueBot.Interfaces.HubInterfaces;
using QueueBot.Teams;
using QueueBot.VirtualAgents;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Chime.IPC.Messages;
using Microsoft.Bot.Connector;
using Chime.Enums;
using System.Runtime.Caching;
using System.Text;
using Activity = Microsoft.Bot.Schema.Activity;

namespace ChimeSH.Modules
{
    /// <summary>
    /// Nancy module whose routes are registered in the constructor; all routing helpers are static
    /// so IPC handlers such as TransferChat can use them without a request.
    /// </summary>
    public class BotMessagingModule : NancyModule
    {
        /// <summary>
        /// Class logger, used for errors and routing traces.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Separate named logger that receives full JSON dumps of inbound, agent and transfer
        /// activities.
        /// </summary>
        private static readonly ILog BotLogger = LogManager.GetLogger("BotFrameworkLogger");

        /// <summary>
        /// Number of inbound bot framework activities received since the server was started.
        /// </summary>
        public static ConcurrentDictionary<string, int> TrafficCounts { get; } = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Count of the different service URLs seen in inbound bot framework activities.
        /// </summary>
        public static ConcurrentDictionary<string, int> ServiceUrlCounts { get; } = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// Used only when serializing activities for logs, so null properties are left out of the
        /// dump.
        /// </summary>
        public static readonly JsonSerializerSettings SkipNullJsonSettings = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// The two POST routes share one handler; only the second carries a queueId in the path,
        /// which HandleMessage uses in place of recipient-based lookup.
        /// </summary>
        public BotMessagingModule()
        {
            Post["/bot/api/messages"] = Messages;
            Post["/bot/{queueId}/api/messages"] = Messages;
            Get["/bot/api/activities/session/{sessionId}"] = GetActivitiesForSession;
            Post["/bot/api/session/{sessionId}"] = SendAsAgent;
        }

        private object Messages(dynamic parameters)
        {
            try
            {
                // Stays null when the route has no {queueId} segment; a failed dynamic conversion
                // is swallowed so the queue is resolved later from the activity.
                int? queueId = null;
                try
                {
                    queueId = parameters.queueId;
                } catch { }

                // Returns null instead of throwing on a malformed body, which is turned into 400
                // below.
                var activity = ParseActivity();
                BotLogger.Info("BotMessagingModule.Messages: Incoming Bot Framework request:\r\n" 
                    + JsonConvert.SerializeObject(activity, Formatting.Indented, SkipNullJsonSettings));

                if (activity == null)
                {
                    Log.Error("Unable to parse json for message activity - returning 400 Bad Request");
                    return HttpStatusCode.BadRequest;
                }

                // Authentication is skipped only when both hold: channel is "ChimeHttp" and the
                // request is local. For example, a ChimeHttp activity from a remote host is still
                // validated.
                if (activity.ChannelId != "ChimeHttp" || !Request.IsLocal())
                {
                    // Blocks on the async validation with .Result because Nancy route handlers
                    // here are synchronous.
                    if (ChimeBotAuthentication.IsValidRequest(Request.Headers.Authorization, activity).Result == false)
                    {
                        Log.Error("Bot message activity failed JWT authentication validation, returning 403 Forbidden");
                        return HttpStatusCode.Forbidden;
                    }
                }

                // Ignore message activity if it seems older than an hour
                var maxAgeAllowed = DateTimeOffset.Now.AddHours(-1);
                // A missing Timestamp passes this check. For example, at 12:00 an activity stamped
                // 10:55 is rejected, while one stamped 11:05 is kept.
                if (activity.Timestamp != null && activity.Timestamp < maxAgeAllowed)
                {
                    Log.Error($"Received old message activity with timestamp={activity.Timestamp}.  Max age allowed is {maxAgeAllowed}\r\n{activity}");
                    return HttpStatusCode.BadRequest;
                }

                
                // Key combines bot and channel, e.g. recipient "bot1" on "msteams" gives "bot1
                // (msteams)"; first sighting stores 1, each later one adds 1.
                var trafficKey = activity.Recipient.Id + " (" + activity.ChannelId + ")";
                TrafficCounts.AddOrUpdate(trafficKey, key => 1, (key, oldValue) => oldValue + 1);                
                // A null ServiceUrl makes ConcurrentDictionary throw ArgumentNullException, which
                // lands in the general catch as 500.
                ServiceUrlCounts.AddOrUpdate(activity.ServiceUrl, key => 1, (key, oldValue) => oldValue + 1);

                // only process message type activities
                if (activity.Type != ActivityTypes.Message && activity.Type != ActivityTypes.ConversationUpdate)
                {
                    // Other activity types are still counted above but are acknowledged without
                    // being routed.
                    return HttpStatusCode.OK;
                }

                // ignore conversation updates on web chat channels
                if (activity.ChannelId == Channels.Directline || activity.ChannelId == Channels.Webchat)
                {
                    // Web chat conversationUpdate activities are dropped, while conversationUpdate
                    // from other channels such as Teams still reaches a queue.
                    if (activity.Type == ActivityTypes.ConversationUpdate)
                    {
                        return HttpStatusCode.OK;
                    }
                }

                // Throws InvalidOperationException when no queue matches or the queue process is
                // not running; the catch below turns that into 400.
                HandleMessage(queueId, activity);
            }
            catch (System.InvalidOperationException ex)
            {
                // Routing failures count as a client error, so the Bot Framework sees 400 rather
                // than 500.
                Log.Error($"Returning 400 Bad Request:\r\nException in {ex.TargetSite.Name}", ex);
                return HttpStatusCode.BadRequest;
            }
            catch(Exception ex)
            {
                // Any other failure, including authentication exceptions or null members on the
                // activity, is reported as 500.
                Log.Error($"Returning 500 Internal Server Error:\r\nException in {ex.TargetSite.Name}", ex);
                return HttpStatusCode.InternalServerError;
            }
            // 200 is returned only after the activity was dispatched to a queue or deliberately
            // ignored.
            return HttpStatusCode.OK;
        }

        /// <summary>
        /// Binds the request body to an Activity, logging the raw body when binding fails so
        /// malformed payloads can be inspected.
        /// </summary>
        private Activity ParseActivity()
        {
            try
            {
                // On success the bound Activity is returned directly; any failure falls through to
                // the null return.
                return this.Bind<Activity>();
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);

                // Try and log the raw message body if an exception occurs
                try
                {
                    // Binding has already read the stream, so it is rewound before reading it
                    // again; if the stream cannot seek, the inner catch only logs.
                    Context.Request.Body.Position = 0;
                    string jsonContent = Context.Request.Body.AsString();
                    Log.Error($"Error handling bot framework request\r\n" +
                        $"{Context.Request.Method} {Context.Request.Url}\r\n" +
                        $"Content-type: {Context.Request.Headers.ContentType}\r\n" +
                        $"Content-length: {Context.Request.Headers.ContentLength}\r\n" +
                        $"Body Content:\r\n" + jsonContent);
                }
                catch (Exception ex2)
                {
                    Log.Error($"Exception in {ex2.TargetSite.Name}: {ex2.Message}", ex2);
                }
            }
            // Callers treat null as "unparseable body".
            return null;
        }

        /// <summary>
        /// Shared entry point for inbound, agent and transfer activities. An explicit queueId takes
        /// priority; otherwise the recipient id is resolved to a queue. Throws
        /// InvalidOperationException when no queue is found or the queue process is not running, so
        /// callers must expect that.
        /// </summary>
        public static void HandleMessage(int? queueId, Activity activity)
        {
            if (activity == null)
            {
                throw new ArgumentNullException(nameof(activity));
            }            
            // Recipient lookup runs only when the caller did not supply a queue, and may still
            // yield null.
            if (queueId == null)
            {
                queueId = DetermineQueueFromActivity(activity);
            }

            QueueConnectionMap.IncomingSession routeToQueue;
            // IsGroup is nullable; comparing with true treats null as a one-to-one conversation.
            if (activity.Conversation.IsGroup == true)
            {
                // Don't make persistent association for group conversations, simple use the queue ID determined        
                routeToQueue = new QueueConnectionMap.IncomingSession(activity) { QueueId = queueId ?? -1 };
            }
            else
            {
                // Attempt to determine persistent association between this conversation session/channel and a queue.                
                routeToQueue = QueueConnectionMap.Instance.GetRecord(activity);                                                

                // If there isn't an existing association, but we know the queueId for this activity, then persist the association
                if (routeToQueue.QueueId == -1)
                {
                    // A queue already recorded for the conversation wins over the one determined
                    // from this activity; the new id is used only when the record has none (-1).
                    routeToQueue.QueueId = queueId ?? -1;                    
                }
            }

            // If target queue was determined, then communicate the activity to the queue process
            if (routeToQueue.QueueId != -1)
            {                
                // Debug-level dump of the full activity before dispatch, using the same
                // null-skipping settings as the inbound log.
                Log.Debug($"Sending message activity to queue {routeToQueue.QueueId}\r\n" + JsonConvert.SerializeObject(activity, Formatting.Indented, SkipNullJsonSettings));
                // The offline notice is started on the thread pool and not awaited, so the
                // exception is thrown at once; SendQueueOffline catches and logs its own errors.
                if (!QueueController.IsQueueProcessRunning(routeToQueue.QueueId))
                {
                    Task.Run(() => SendQueueOffline(routeToQueue.QueueId, activity));
                    throw new InvalidOperationException("Queue is not running");
                }
                // Hands the activity to the queue process identified by the resolved id.
                IpcPipes.Instance.DispatchActivity(routeToQueue.QueueId, activity);
            }
            else
            {
                // Reached when neither the caller, the recipient id nor the connection record gave
                // a queue.
                throw new InvalidOperationException("No matching queue found");
            }            
        }

        /// <summary>
        /// Sends a minimal message to let the user know that their queue is offline.
        /// </summary>
        /// <param name="queueId"></param>
        /// <param name="activity"></param>
        /// <returns></returns>
        private static async Task SendQueueOffline(int queueId, Activity activity)
        {
            try
            {            
                // Uses the queue's own bot credentials so the offline reply is sent as that
                // queue's bot.
                QueueLoginCredentials loginCreds = AlertData.Instance.GetLoginCredentialsForQueue(queueId);

                // Credentials are built from the stored bot id and clear-text password for this
                // queue.
                var credentials = new MicrosoftAppCredentials(loginCreds.BotId, loginCreds.ClearPassword);
                // Marks the activity's service URL as trusted with an expiry of DateTime.MaxValue,
                // so the connector attaches the bot token when calling it.
                AppCredentials.TrustServiceUrl(activity.ServiceUrl, DateTime.MaxValue);
                // Connector is disposed when the reply has been sent or an exception leaves the
                // block.
                using (var connector = new CustomConnector(new Uri(activity.ServiceUrl), credentials))
                {
                    // The queue's text resources supply the offline message template that the
                    // templater fills in.
                    QueueTextResource trData = QueueData.Instance.GetQueueTextResource(queueId);
                    using (QueueTextResourceTemplater trFormatter = new QueueTextResourceTemplater(trData))
                    {
                        // Look up seeker data
                        var seekerData = await BuildSeekerData(activity, connector);                                                    

                        // Look up schedule data
                        var schedule = EngineData.Instance.GetScheduleForQueue(queueId);                                

                        // System variables combine the queue URI, an empty string, the seeker data
                        // looked up above and the queue schedule; these feed the template.
                        WebClientSystemVariables sysVars = new WebClientSystemVariables(
                        QueueData.Instance.GetQueueUri(queueId),                        
                        String.Empty,
                        seekerData,
                        schedule);

                        // Renders the queue's "system offline" text resource into text plus
                        // attachments.
                        RenderedTextResource result = new RenderedTextResource(trFormatter.GenerateTextResource(TextResourceTypes.QueueSystemOffline, sysVars));
                        
                        // CreateReply addresses the reply back to the sender in the same
                        // conversation.
                        Activity reply = activity.CreateReply(result.Text);
                        reply.Attachments = result.Attachments;
                        // Posts the reply to the conversation through the queue bot's connector.
                        await connector.SendToConversationAsync(reply);
                    }

                }
            }
            catch(Exception ex)
            {
                // Errors are only logged; the caller has already responded and thrown, so nothing
                // awaits this task.
                Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
            }            
        }

        /// <summary>
        /// Uses the bot framework conversation API to lookup additional information about the seeker from their incoming bot framework activity.        
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="connector"></param>
        /// <returns></returns>
        private static async Task<Dictionary<string, string>> BuildSeekerData(Activity activity, CustomConnector connector)
        {
            // Filled step by step; when a later step throws, the outer catch logs and the keys set
            // so far are still returned.
            Dictionary<string, string> seekerData = new Dictionary<string, string>();
            try
            {
                string seekerName = activity.From.Name;
                // Display name from the channel, stored under the "SeekerDN" key.
                seekerData["SeekerDN"] = seekerName;

                // If any of the components of the initial message had the question, use it, otherwise leave blank so that the system variables remain blank.
                seekerData["question"] = (activity.Text ?? String.Empty).Trim();

                // Starts as the channel user id; for Teams it is overwritten below with "sip:"
                // plus the user principal name.
                seekerData["sip"] = activity.From.Id;
                seekerData["entryPoint"] = activity.Recipient.Id;
                // bool.ToString yields "False"/"True", so these values are capitalised strings.
                seekerData["webVisitor"] = false.ToString();
                seekerData["AadObjectId"] = activity.From.AadObjectId;

                seekerData["locale"] = activity.Locale;
                if (activity.LocalTimestamp != null)
                {
                    // Offset in minutes as invariant text, e.g. +05:30 gives "330" and -08:00
                    // gives "-480".
                    seekerData["seekerOffsetMinutes"] = activity.LocalTimestamp.Value.Offset.TotalMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                // Uses the first entity of type "clientInfo"; with no entities or no match,
                // country and platform stay unset.
                var clientInfo = activity.Entities?.FirstOrDefault(e => e.Type == "clientInfo")?.GetAs<ClientInfo>();
                if (clientInfo != null)
                {
                    seekerData["country"] = clientInfo.Country;
                    seekerData["platform"] = clientInfo.Platform;
                }
                
                // Additional activity data collection for Microsoft Teams channel
                if (activity.ChannelId == Channels.Msteams)
                {
                    try
                    {
                        // Fetches all conversation members and picks the sender; First throws when
                        // the sender is absent, and the inner catch keeps the basic data already
                        // collected.
                        var teamsSender = (await connector.GetConversationMembersAsync(activity.Conversation.Id))
                                    .First(ca => ca.Id == activity.From.Id).AsTeamsChannelAccount();

                        // Set only after the member lookup succeeds, so a failed lookup leaves the
                        // seeker unauthenticated in this data.
                        seekerData["domainAuthenticated"] = true.ToString();
                        seekerData["firstName"] = teamsSender.GivenName;
                        seekerData["lastName"] = teamsSender.Surname;
                        seekerData["email"] = teamsSender.Email;
                        seekerData["samaccountName"] = teamsSender.UserPrincipalName;
                        // Replaces the channel user id stored earlier with a SIP-style address
                        // derived from the Teams user principal name.
                        seekerData["sip"] = "sip:" + teamsSender.UserPrincipalName;                                                        
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
                    }
                }


                if (activity.ChannelId == Channels.Webchat || activity.ChannelId == Channels.Directline || activity.ChannelId == "ChimeHttp")
                {
                    // The helper returns the dictionary to use from here on, so the result is
                    // reassigned rather than mutated in place.
                    seekerData["webVisitor"] = true.ToString();
                    // Merges web-client data held for this sender id into the seeker data.
                    seekerData = QueueListenerBase.AddWebClientSeekerData(activity.From.Id, seekerData);

                    // Save session GUID so that transcript can be retrieved later
                    seekerData["sessionGuid"] = activity.Conversation.Id;

                    // If there was special webclient data embedded in activity.ChannelData, then access it here.
                    seekerData = TeamsQueueListener.CollectSeekerDataFromChannelData(activity, seekerData);
                }                
            }
            catch (Exception ex)
            {
                // Outer failures are logged and whatever has been gathered is still returned.
                Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
            }

            // Returned even when partially filled, so templates may see missing keys.
            return seekerData;
        }

        /// <summary>
        /// Finds a queue ID, or null if not resolved
        /// </summary>
        /// <param name="activity"></param>
        /// <returns></returns>
        private static int? DetermineQueueFromActivity(Activity activity)
        {
            // Default queue to route to
            int? queueId = null;

            // Track determination logic
            StringBuilder trackInfo = new StringBuilder($"Determining queue ID for message activity, recipient = {activity.Recipient.Id}\r\n");            
            trackInfo.AppendLine("\tQueue credentials:");

            // Materialised once so the same list serves both logging and matching.
            var queueCreds = GetQueueCredentials().ToList();
            foreach (var c in queueCreds)
            {
                trackInfo.AppendLine($"\t\t{c.QueueId} {c.Username} {c.BotId}");
            }

            string recipientId = activity.Recipient.Id;
            // Two recipient forms are recognised. "mybot@host" gives bot name "mybot", matched
            // against Username; "28:abc" gives "abc", matched against BotId. Both comparisons are
            // case-sensitive and ordinal; any other form leaves the result null.
            if (recipientId.Contains("@"))
            {
                // use bot name to direct to queue for direct line connections                
                string botName = recipientId.Split('@').FirstOrDefault();
                trackInfo.AppendLine($"\tDirect-line connection: bot name = {botName}");

                // With several credentials sharing a username, the first in list order wins.
                QueueLoginCredentials matchingCred = queueCreds.FirstOrDefault(q => String.Equals(q.Username, botName));
                if (matchingCred != null)
                {
                    trackInfo.AppendLine($"\tMatch = {matchingCred.QueueId} {matchingCred.Username} {matchingCred.BotId}");
                    queueId = matchingCred.QueueId;
                }
            }
            else if (recipientId.StartsWith("28:"))
            {
                // user bot id to route direct to queue for direct line v2 / webchat connections
                string botId = recipientId.Replace("28:", String.Empty);
                trackInfo.AppendLine($"\tDirect-line connection: bot ID = {botId}");

                // Same first-match rule, this time on bot id.
                QueueLoginCredentials matchingCred = queueCreds.FirstOrDefault(q => String.Equals(q.BotId, botId));
                if (matchingCred != null)
                {
                    trackInfo.AppendLine($"\tMatch = {matchingCred.QueueId} {matchingCred.Username} {matchingCred.BotId}");
                    queueId = matchingCred.QueueId;
                }
            }                

            // Logs the whole trace in one entry, including every credential considered and any
            // match.
            Log.Debug(trackInfo.ToString());

            return queueId;
        }

        /// <summary>
        /// Each queue contributes its aliases followed by its own login credentials, so any of them
        /// can identify the queue. The list is read from the dashboard cache under "queueLogins"
        /// and rebuilt on a miss.
        /// </summary>
        public static IEnumerable<QueueLoginCredentials> GetQueueCredentials()
        {
            // A cache miss or expired entry returns null, which triggers the rebuild below.
            IEnumerable<QueueLoginCredentials> queueCreds = DashboardCacheHelper.Instance.TryRead<IEnumerable<QueueLoginCredentials>>("queueLogins");
            if (queueCreds == null)
            {
                queueCreds = QueueData.Instance.GetQueueIds()
                .SelectMany(id => AlertData.Instance.GetAliasesFor(id).Append(AlertData.Instance.GetLoginCredentialsForQueue(id)));
                // Stored with a lifetime of 15 in the cache helper's units, so later calls within
                // that window skip the database lookups.
                DashboardCacheHelper.Instance.Write("queueLogins", queueCreds, 15d);
            }
            return queueCreds;
        }

        /// <summary>
        /// Authenticated agents poll a session's activities; access is limited to agents recorded
        /// as participants, and last_id returns only newer activities.
        /// </summary>
        private object GetActivitiesForSession(dynamic parameters)
        {
            // Requires an authenticated OWIN user before anything else runs.
            this.RequiresMSOwinAuthentication();

            return this.TryCatchJson2((object)parameters, o =>
            {
                int sessionId = parameters.sessionId;
                // The default -1 means no filtering, so the full history is returned.
                int lastSeen = Request.GetQueryParam("last_id", -1);

                string username = Context.GetUsername();

                // Check if has permission to view via previous participation in this session
                int expertId = ExpertData.Instance.GetExpertIdLoginName(username);
                // The username is mapped to an expert id, and only an id listed for this session
                // may read it.
                if (!DashboardData.Instance.GetParticipatingAgentsForSession(sessionId).Contains(expertId))
                {
                    return this.NotAuthorizedJson();
                }

                // Activities are fetched for the session in the context of the caller's "sip:"
                // address.
                List<Activity> activities = ConversationSink.Instance.GetActivitiesForSessionId(sessionId, "sip:" + username);

                // Filter to only activities that the client hasn't seen yet
                if (lastSeen >= 0)
                {
                    // Ids that are not integers are dropped when filtering; for example, last_id=5
                    // keeps "6" and "7" but drops "5" and "abc".
                    activities = activities.Where(a => { int activityId; return int.TryParse(a.Id, out activityId) && activityId > lastSeen; }).ToList();
                }

                var queueNames = QueueData.Instance.QueueNames();
                var botIds = GetQueueCredentials().ToList();

                // Bot credentials and queue names are passed to each AgentUIMessage for rendering
                // the activities.
                return NancyUtils.JsonResponse(activities.Select(a => new AgentUIMessage(a, botIds, queueNames)).ToList());
            });
        }

        /// <summary>
        /// Agents post text into a session; the message is shaped as an inbound activity and routed
        /// to the queue like a seeker message.
        /// </summary>
        private object SendAsAgent(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();

            // The request body is bound to AgentMessageModel before the handler runs.
            return this.TryCatchJson2((object)parameters, this.BindModel<AgentMessageModel>((model, o) =>
            {
                int sessionId = parameters.sessionId;

                string username = Context.GetUsername();

                var expert = ExpertPool.Instance.GetByLoginName(username);

                // Check if has permission to view via previous participation in this session
                var participatingAgents = DashboardData.Instance.GetParticipatingAgentsForSession(sessionId);
                // A login with no expert record is rejected the same way as a non-participant.
                if (expert == null || !participatingAgents.Contains(expert.ID))
                {
                    return this.NotAuthorizedJson();
                }
                

                // Same session history as the read endpoint, seen with the agent's "sip:" address.
                List<Activity> activities = ConversationSink.Instance.GetActivitiesForSessionId(sessionId, "sip:" + username);

                // The newest activity serves as the template, so the agent message lands in the
                // same conversation.
                Activity lastActivity = activities.LastOrDefault();
                if (lastActivity == null)
                {
                    // A session with no activities has no conversation reference to reply into.
                    throw new InvalidOperationException("Conversation has not started yet");                    
                }

                Activity activity = lastActivity.CreateReply(model.Text);
                // Correct the recipient/channel data, since CreateReply changes the session users back to default
                if (!activity.Recipient.Id.StartsWith("28:"))
                {
                    // CreateReply swapped From and Recipient; swapping back restores the last
                    // activity's direction, so a seeker-to-bot activity yields a message addressed
                    // to the bot that HandleMessage routes like inbound traffic. When the
                    // recipient is already a "28:" bot id, no swap is done.
                    var oldFrom = activity.From;
                    activity.From = activity.Recipient;
                    activity.Recipient = oldFrom;
                }
                activity.ChannelData = null;
                // Channel data now carries the session id and the expert, replacing whatever was
                // copied from the last activity.
                activity.ChannelData = new AgentMessageContextData(sessionId, expert);


                BotLogger.Info("BotMessagingModule.SendAsAgent: agent message:\r\n" + JsonConvert.SerializeObject(activity, Formatting.Indented, SkipNullJsonSettings));

                // No queue id is given, so routing uses the recipient id and the connection map as
                // for inbound messages.
                HandleMessage(null, activity);                

                return this.SuccessResponse();
            }));
        }

        /// <summary>
        /// Handles a transfer notice: it records rollover seeker data for the target queue,
        /// repoints the conversation's record, then replays the initial activity into the new
        /// queue. Failures are logged and not rethrown.
        /// </summary>
        public static void TransferChat(TransferChatMessage transferMessage)
        {
            try
            {
                Log.Info($"Received notification to transfer chat {transferMessage.SeekerConversationID}(Session {transferMessage.OriginalSessionID}) " +
                            $"from queue {transferMessage.OriginalQueueID} to {transferMessage.TargetQueueID}\r\n" + "" +
                            JsonConvert.SerializeObject(transferMessage, Formatting.Indented));

                // Store seeker data fields that link the sending queue to seeker data collected on receiving queue                    
                var seekerData = new Dictionary<string, string>()
                {
                    ["rolloverFromQueue"] = QueueData.Instance.GetQueueUri(transferMessage.OriginalQueueID),
                    ["rolloverToQueue"] = QueueData.Instance.GetQueueUri(transferMessage.TargetQueueID),
                    ["rolloverFromSession"] = transferMessage.SessionGuid
                };

                // Record for the seeker conversation; its InitialActivity is replayed below.
                var sendRecord = QueueConnectionMap.Instance.GetRecord(transferMessage.SeekerConversationID);

                // Add the seeker data to the seeker data queue, it will be matched on the receiving queue
                SeekerDataQueue.AddSeekerData(transferMessage.SeekerConversationID, seekerData);                    
                // The same seeker data is queued locally and also pushed over IPC, so the
                // receiving queue can match it to the new session.
                IpcPipes.Instance.PushSeekerData(transferMessage.SeekerConversationID, seekerData);

                // Update our concept of the current queue ID
                sendRecord.QueueId = transferMessage.TargetQueueID;

                // Manually send another message to the /api/messages endpoint to trigger a queue session in the recipient queue.
                var previousActivity = sendRecord.InitialActivity;
                // Without the stored initial activity there is nothing to replay into the target
                // queue.
                if (previousActivity == null)
                {
                    throw new InvalidOperationException("Cannot transfer chat without original Activity object");
                }
                // A non-message initial activity such as a conversationUpdate is replaced by a new
                // message activity on the same conversation.
                if (previousActivity.Type != ActivityTypes.Message)
                {
                    // ApplyConversationReference with isIncoming true puts the user in From and
                    // the bot in Recipient, so the new activity looks inbound.
                    Activity newActivity = (Activity)Activity.CreateMessageActivity();
                    newActivity.ApplyConversationReference(previousActivity.GetConversationReference(), true);
                    previousActivity = newActivity;
                }                               
                // The transferred question becomes the message text that starts the session in the
                // target queue.
                previousActivity.Text = transferMessage.Question;
                BotLogger.Info("BotMessagingModule.TransferChat: transfer chat to queue request:\r\n"
                    + JsonConvert.SerializeObject(previousActivity, Formatting.Indented, SkipNullJsonSettings));
                // Passes the target queue id explicitly, so recipient-based lookup is skipped.
                BotMessagingModule.HandleMessage(sendRecord.QueueId, previousActivity);
            }
            catch (Exception ex)
            {
                // Logs the conversation, session and both queue ids along with the exception,
                // since the caller does not receive it.
                Log.Error($"{nameof(TransferChat)}: Error transferring chat {transferMessage.SeekerConversationID}(Session {transferMessage.OriginalSessionID}) " +
                            $"from queue {transferMessage.OriginalQueueID} to {transferMessage.TargetQueueID}", ex);
            }
        }
    }
}
