/*
 * Serves the HTTP endpoints that agents and seekers use to act on chat sessions: looking up active
 * sessions, sending replies and files, ending a chat, tagging, commenting, rating and exporting
 * transcripts. Live actions find the session in the in-memory SessionCache and forward the work
 * through IpcPipes. History, export and annotation endpoints read and write through DashboardData,
 * ExpertData and QueueData. Most handlers first call RequiresMSOwinAuthentication and then run
 * their body inside a TryCatch wrapper, which turns exceptions into a JSON or view error response.
 * GetSessionToolsModel waits for an expert to be assigned to the session, merges seeker data from
 * a rollover session, and renders Card-type standard replies to HTML with the shared static
 * CardRenderer.
 */
using Chime.Enums;
using ChimeSH.Model;
using ChimeSH.Model.Common;
using ChimeSH.Model.Dashboard;
using ChimeSH.Model.Session;
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Expert;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses;
using Nancy.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using NodaTime.TimeZones;
using QueueBot.Core;
using QueueBot.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ChimeSH.Modules
{
    public class SessionModule : NancyModule
    {
        /// <summary>
        /// Logger named after the declaring type, resolved once through reflection and shared by
        /// all requests.
        /// </summary>
        static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The int route constraints keep the literal paths apart. "/Session/Active/All" and
        /// "/Session/Active/Tools" can't match "{queueID:int}", and "/Session/Active/Tools" can't
        /// match "/Session/{QueueID:int}/{SessionID}" because "Active" is not an integer.
        /// </summary>
        public SessionModule()
        {
            Get["/Session/SessionTools"] = SessionTools;
            Get["/Session/QueueSession/{queueUri}"] = QueueSessionToolsList;
            Get["/Session/Active/{queueID:int}"] = QueueActiveSessionToolsList;
            Get["/Session/Active/All"] = AllActiveAgentSessions;
            Get["/Session/Active/Tools"] = SessionToolsJSON;
            Get["/Session/{QueueID:int}/{SessionID}"] = GetSeekerHistoryForSession;
            Post["/Session/SendStandardReply"] = SendStandardReply;
            Get["/Session/EditStandardReply"] = GetStandardReplyText;
            Post["/Session/SendText"] = SendText;
            Post["/Session/RequestTranscript"] = SetRequestTranscript;
            Post["/Session/SendFile"] = SendSessionFile;
            Get["/Session/ViewSession"] = SessionDetails;
            Get["/Session/State/{sessionId:int}"] = GetSessionState;
            Get["/Session/SessionDetails/{sessionId:int}"] = SessionDetailsJson;
            Get["/Session/SessionDetails/{sessionId:int}/txt"] = SessionDetailsText;
            Get["/Session/SessionDetails/{sessionId:int}/pdf"] = SessionDetailsPdf;
            Get["/Session/SessionDetails/{sessionId:int}/html"] = SessionDetailsHtml;
            Get["/Session/{guid}/transcript"] = GetChatTranscript;
            Post["/Session/AddSeekerCommentRating"] = AddSeekerCommentRating;
            Post["/Session/TagSession"] = TagSession;
            Post["/Session/RemoveSessionTag"] = RemoveSessionTag;
            Post["/Session/AddExpertComment"] = AddExpertComment;
            Post["/Session/EditExpertComment"] = EditExpertComment;
            Post["/Session/RemoveExpertComment"] = RemoveExpertComment;
            Post["/Session/ResolveSession"] = ResolveSession;
            Post["/Session/EndSession"] = EndSession;
        }

        /// <summary>
        /// Removes the calling agent from a live chat. The gate here is MinRoleJson with the
        /// Contributor level, not RequiresMSOwinAuthentication.
        /// </summary>
        private object EndSession(dynamic parameters)
        {
            return this.TryCatchJson((object)parameters, this.MinRoleJson(MaxRolePermissions.Contributor, p =>
            {
                var model = this.Bind<KillSessionPostModel>();
                var username = NancyUtils.GetUsername(Context);
                IExpert expert = ExpertPool.Instance.GetByLoginName(username);

                // Looks up the bound SessionId first and falls back to the Guid. A request
                // carrying only a guid still resolves, and a matching SessionId wins if both are
                // given.
                var session = SessionCache.Instance.AllSessions.FirstOrDefault(s => s.SessionID == model.SessionId)
                              ?? SessionCache.Instance.AllSessions.FirstOrDefault(s => s.SessionGuid == model.Guid);

                // The session check runs before the expert check, so a request that fails both
                // reports the missing session.
                if (session == null)
                {
                    throw new ArgumentException($"No session with guid: {model.Guid}, sessionID: {model.SessionId}");
                }

                if (expert == null)
                {
                    throw new InvalidOperationException($"{username} is not a Chime Agent");
                }

                Log.Warn($"Agent {expert.Uri} leaving session: queueID: {session.QueueID} sessionID: {session.SessionID} guid: {session.SessionGuid}");
                // The leave request is forwarded with the session's queue, guid and numeric id
                // plus the expert object. The cached session itself is not changed here.
                IpcPipes.Instance.LeaveChat(session.QueueID, session.SessionGuid, session.SessionID, expert);
                return NancyUtils.JsonResponse("Success");
            }));
        }

        /// <summary>
        /// Route values are read outside the wrapper, so a non-numeric SessionID fails while
        /// converting to int, before TryCatchJson2 runs.
        /// </summary>
        private object GetSeekerHistoryForSession(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            int sessionId = parameters.SessionID;
            int queueId = parameters.QueueID;
            return this.TryCatchJson2((object)parameters,
                o =>
                {
                    var count = Request.Query["count"];
                    int queryVal;
                    // A missing or non-numeric "count" query value falls back to 10 history
                    // entries. For example, "?count=abc" gives 10 and "?count=25" gives 25.
                    if (!int.TryParse(count,out queryVal))
                    {
                        queryVal = 10;
                    }
                    return NancyUtils.JsonResponse(DashboardData.Instance.GetSeekerHistory(sessionId, queueId, false, queryVal));
                });
        }

        /// <summary>
        /// Redirects to the client-side session tools page by guid.
        /// </summary>
        private object SessionTools(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchView((object)parameters, p =>
            {
                string sessionGuid = "-1";

                if (Request.Query["sessionGuid"] != null)
                {
                    sessionGuid = Request.Query["sessionGuid"];
                }

                // sessionID is checked after sessionGuid, so when both are present the guid looked
                // up from the numeric id replaces the one passed directly. With neither, the
                // redirect target ends in "-1".
                if (Request.Query["sessionID"] != null)
                {
                    sessionGuid = DashboardData.Instance.GetSessionGuid(Request.Query["sessionID"]);
                }

                return Response.AsRedirect("~/#!/Session/cwe/" + sessionGuid);
            });
        }

        /// <summary>
        /// Renders the list of the current agent's active sessions in one queue. The queue arrives
        /// as an alias, is turned into a queue id, and that id gives the display name.
        /// </summary>
        private object QueueSessionToolsList(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            string queueUri = parameters.queueUri;
            return this.TryCatchView((object)parameters, p =>
            {
                var username = NancyUtils.GetUsername(Context);
                var queueId = QueueData.Instance.GetQueueIdForAlias(queueUri);
                var expertId = ExpertData.Instance.GetExpertIdLoginName(username);
                var queueName = QueueData.Instance.GetQueueName(queueId);

                var guids = ExpertData.Instance.ActiveSessionGuidsForExpertInQueue(expertId, queueId);
                var model = new QueueSessionToolsModel(Context, guids, queueName);

                return View["Views/Session/QueueSessionToolsList", model];
            });
        }

        /// <summary>
        /// JSON form of the per-queue active session list for the current agent.
        /// </summary>
        private object QueueActiveSessionToolsList(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters, p =>
            {
                var username = NancyUtils.GetUsername(Context);
                var expertId = ExpertData.Instance.GetExpertIdLoginName(username);
                QueueData.Instance.GetQueueName((int) parameters.queueID);

                // parameters.queueID is passed in its dynamic form, so the overload is chosen at
                // run time.
                var sessions = ExpertData.Instance.ActiveSessionGuidsForExpertInQueue(expertId, parameters.queueID);
                return NancyUtils.JsonResponse(sessions);
            });
        }

        /// <summary>
        /// Collects the current agent's active sessions across every queue they belong to. Queues
        /// are found by the expert's URI, while sessions are filtered by the numeric expert id.
        /// </summary>
        private object AllActiveAgentSessions(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters, p =>
            {
                var username = NancyUtils.GetUsername(Context);
                var expertId = ExpertData.Instance.GetExpertIdLoginName(username);
                var expertUri = ExpertData.Instance.GetExpertUri(username);

                var queues = ExpertData.Instance.GetQueueIDsForExpert(expertUri);

                var sessions = new List<SessionDetailsTemp>();
                queues.ForEach(q => { sessions.AddRange(ExpertData.Instance.ActiveSessionGuidsForExpertInQueue(expertId, q)); });

                return NancyUtils.JsonResponse(sessions);
            });
        }

        /// <summary>
        /// Returns the session tools model as JSON. The session counts as active only when it is
        /// addressed by sessionGuid alone.
        /// </summary>
        private object SessionToolsJSON(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters, p =>
            {
                string sessionGuid = "-1";
                bool active = false;

                if (Request.Query["sessionGuid"] != null)
                {
                    sessionGuid = Request.Query["sessionGuid"];
                    active = true;
                }

                if (Request.Query["sessionID"] != null)
                {
                    // A numeric sessionID takes precedence and marks the session inactive, even if
                    // sessionGuid was also supplied.
                    sessionGuid = DashboardData.Instance.GetSessionGuid(Request.Query["sessionID"]);
                    active = false;
                }

                return NancyUtils.JsonResponse(GetSessionToolsModel(Context, active, sessionGuid));
            });
        }

        /// <summary>
        /// Builds the tools model for one session. It blocks the request thread until the session
        /// has an assigned expert or 30 seconds have passed.
        /// </summary>
        private SessionToolsModel GetSessionToolsModel(NancyContext context, bool isActive, string sessionGuid)
        {
            this.RequiresMSOwinAuthentication();
            // Wait for session data to be available

            SessionToolsData sessionData;
            // The deadline is fixed once before polling starts. At a 10 ms sleep per pass, this
            // allows roughly 3000 lookups before the TimeoutException.
            var waitDeadline = DateTime.UtcNow.AddSeconds(30);
            do
            {
                try
                {
                    // If the first lookup throws, the catch retries once, after repairing the guid
                    // when it contains spaces. An exception from that second call propagates to
                    // the caller's wrapper.
                    sessionData = DashboardData.Instance.GetSessionData(sessionGuid);
                }
                catch (Exception)
                {
                    if (sessionGuid.Contains(" "))
                    {
                        // Somewhere in the client pipeline plus signs ('+') in the GUID
                        // can arrive as spaces (' '), so repair it before trying again.
                        sessionGuid = SessionGuidUtilities.FixSessionGuid(sessionGuid);
                    }

                    sessionData = DashboardData.Instance.GetSessionData(sessionGuid);
                }

                // An ExpertId of -1 means no expert is assigned yet, so the loop sleeps and
                // queries again. Any other value ends the loop immediately.
                if (sessionData.ExpertId == -1)
                {
                    if (DateTime.UtcNow > waitDeadline)
                    {
                        throw new TimeoutException($"No expert assigned to session {sessionGuid}");
                    }
                    Thread.Sleep(10);
                }
            } while (sessionData.ExpertId == -1);


            var isExpert = false;

            var username = NancyUtils.GetUsername(Context);
            if (username != null)
            {
                // Any request with a username ends with IsExpert set to true. Whether the id
                // appears in sessionData.ExpertIds only decides if the debug line is written.
                int expertId = ChimeRoleProvider.GetCurrentUserID(username);
                if (!sessionData.ExpertIds.Contains(expertId))
                {
                    Log.DebugFormat("ExpertID: {0}\t\tExpected: {1}", expertId, sessionData.ExpertId);
                }
                isExpert = true;
            }

            // When seeker data names a rollover source session, that session's seeker data is
            // loaded by guid and merged into this one. Values carried over from an earlier chat
            // then show in the tools.
            string rollover = sessionData.SeekerData.Get<string>("rolloverFromSession");
            if (!string.IsNullOrWhiteSpace(rollover))
            {
                var dataOld = DashboardData.Instance.GetSessionData(rollover);
                sessionData.SeekerData = sessionData.SeekerData.MergeWith(dataOld.SeekerData);
            }

            var tabs = CustomCWETabList.GetCustomTabs(sessionData.SessionGuid);
            // Active, custom tabs and IsExpert are set on the model before the cards are rendered.
            // Card rendering changes reply bodies on this model in place.
            var model = new SessionToolsModel(context, sessionData) {Active = isActive, CustomTabs = tabs, IsExpert = isExpert};
            RenderStandardReplyCards(model);
            return model;
        }

        /// <summary>
        /// Replaces the JSON body of each reply whose Type is exactly "Card" with HTML rendered by
        /// the shared CardRenderer. Replies of other types keep their bodies unchanged.
        /// </summary>
        private static void RenderStandardReplyCards(SessionToolsModel model)
        {
            foreach (var reply in model.Replies.Where(r => r.Type == "Card"))
            {
                try
                {
                    var card = AdaptiveCards.AdaptiveCard.FromJson(reply.Body);

                    var renderedCard = CardRenderer.RenderCard(card.Card);
                    reply.Body = renderedCard.Html.ToString();
                }
                catch (Exception e)
                {
                    // A body that fails to parse or render is logged and kept as its original
                    // JSON, and the loop goes on to the next card.
                    Log.Warn($"{nameof(RenderStandardReplyCards)}(): Error parsing adaptive card standard reply ID={reply.ReplyID}, name={reply.Name}", e);
                }
            }
        }

        /// <summary>
        /// Returns the cached state paired with the requested id. This handler makes no
        /// RequiresMSOwinAuthentication call.
        /// </summary>
        private object GetSessionState(dynamic parameters)
        {
            int sessionId = parameters.sessionId;
            return this.TryCatchJson((object)parameters, o =>
            {
                // A Tuple is serialized with Item1 for the state and Item2 for the session id.
                var result = Tuple.Create(SessionCache.Instance.GetSessionState(sessionId), sessionId);
                return NancyUtils.JsonResponse(result);
            });
        }

        private object SessionDetailsJson(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            int sessionId = parameters.sessionId;
            return this.TryCatchJson2((object)parameters, o =>
            {
                // The detail steps run in order: load, apply metadata fixes, then render card
                // messages to HTML before serializing.
                var details = DashboardData.Instance.GetSessionDetails(sessionId);
                details.FixUpWithMetaData();
                ConversationMessage.RenderCards(details.ChatMessages);

                return NancyUtils.JsonResponse(details);
            });
        }

        private object SessionDetailsText(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            int sessionId = parameters.sessionId;

            return this.TryCatchView((object)parameters, o =>
            {
                var details = DashboardData.Instance.GetSessionDetails(sessionId);
                details.FixUpWithMetaData();
                // The text export skips card rendering, so card messages go to the report in
                // whatever form FixUpWithMetaData leaves them.
                var reportString = SessionDetailsExporter.GenerateTextReport(details);
                return NancyUtils.TextFileResponse(Encoding.UTF8.GetBytes(reportString), $"{sessionId}.txt");
            });
        }

        private object SessionDetailsPdf(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            int sessionId = parameters.sessionId;

            // The zone query value is matched without regard to case against the TZDB ids in the
            // Windows mapping. For example, "europe/paris" finds the entry holding "Europe/Paris",
            // and its WindowsId is then loaded from the system.
            string zone = NancyUtils.GetQueryParamString(Request, "zone", "");
            var mapZone = TzdbDateTimeZoneSource.Default.WindowsMapping.MapZones.FirstOrDefault(x => x.TzdbIds.Any(z => z.Equals(zone, StringComparison.OrdinalIgnoreCase)));

            // An empty or unmapped zone falls back to UTC. This lookup runs before TryCatchView,
            // so an exception from FindSystemTimeZoneById is not handled by that wrapper.
            TimeZoneInfo offset = mapZone == null ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(mapZone.WindowsId);

            return this.TryCatchView((object)parameters, o =>
            {
                var details = DashboardData.Instance.GetSessionDetails(sessionId);
                details.FixUpWithMetaData();
                // Timestamps are shifted to the chosen zone before cards are rendered and the
                // report is built, so the report shows local times.
                details.AdjustDateTimes(offset);
                ConversationMessage.RenderCards(details.ChatMessages);

                var reportBytes = SessionDetailsExporter.GenerateHtmlReport(details, true);
                // The report bytes are already built, and the stream factory only wraps them in a
                // new MemoryStream for the response body.
                return new StreamResponse(() => new MemoryStream(reportBytes), "text/html");
            });
        }

        private object SessionDetailsHtml(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            int sessionId = parameters.sessionId;

            string zone = NancyUtils.GetQueryParamString(Request, "zone", "");
            // Same zone resolution as the PDF route: case-insensitive TZDB id match, with UTC as
            // the fallback.
            var mapZone = TzdbDateTimeZoneSource.Default.WindowsMapping.MapZones.FirstOrDefault(x => x.TzdbIds.Any(z => z.Equals(zone, StringComparison.OrdinalIgnoreCase)));
            
            TimeZoneInfo offset = mapZone == null ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(mapZone.WindowsId);

            return this.TryCatchView((object)parameters, o =>
            {
                var details = DashboardData.Instance.GetSessionDetails(sessionId);
                details.FixUpWithMetaData();
                details.AdjustDateTimes(offset);
                ConversationMessage.RenderCards(details.ChatMessages);

                // Unlike the PDF route, the report is returned as a downloadable file named after
                // the session id, and the second GenerateHtmlReport argument is false.
                return NancyUtils.HtmlFileResponse(SessionDetailsExporter.GenerateHtmlReport(details, false), $"{sessionId}.html");

            });
        }

        /// <summary>
        /// The single {guid} route segment accepts either a numeric session id or a session guid.
        /// </summary>
        private object GetChatTranscript(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters,
                p =>
                {
                    // A segment that parses as an int, such as "1234", is treated as a session id.
                    // Anything else goes to the guid path below.
                    if (Int32.TryParse(parameters.guid, out int sessionId))
                    {
                        var details = DashboardData.Instance.GetSessionDetails(sessionId);
                        details.FixUpWithMetaData();

                        return NancyUtils.JsonResponse(details.ChatMessages);
                    }

                    // The guid is repaired first because plus signs may arrive as spaces, as noted
                    // in GetSessionToolsModel.
                    string properSessionGuid = SessionGuidUtilities.FixSessionGuid(parameters.guid);
                    var sessionDetails = DashboardData.Instance.GetSessionDetails(properSessionGuid);
                    sessionDetails.FixUpWithMetaData();

                    return NancyUtils.JsonResponse(sessionDetails.ChatMessages);
                });
        }

        /// <summary>
        /// Handles its own errors instead of using a TryCatch wrapper, and renders the shared error
        /// view on failure.
        /// </summary>
        private object SessionDetails(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();

            try
            {
                int sessionId = -1;

                // Without a sessionID query value, the redirect goes to "/session/details/-1".
                if (Request.Query["sessionID"] != null)
                {
                    sessionId = Request.Query["sessionID"];
                }

                return Response.AsRedirect("~/#!/session/details/" + sessionId.ToString());
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
                var model = new ErrorModel(ex.Message, Context);
                return View["Views/Shared/Error", model];
            }
        }

        /// <summary>
        /// Sends a stored standard reply into a live chat through the IPC pipe.
        /// </summary>
        private object SendStandardReply(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters, this.BindModel<SendStandardReplyModel>((model, param) =>
            {
                // A session must match both the queue id and the guid. A correct guid under the
                // wrong queue is reported as a missing session with 400.
                var session = SessionCache.Instance.AllSessions.FirstOrDefault(s => s.QueueID == model.QueueId && s.SessionGuid == model.SessionGuid);
                if (session == null)
                {
                    return this.FailureResponse("Session does not exist", $"No session found with session GUID {model.SessionGuid}").WithStatusCode(HttpStatusCode.BadRequest);    
                }

                // Only Waiting or Active sessions accept replies. Any other state returns 400 with
                // the state named in both messages.
                if (session.CurrentState != SessionState.Waiting && session.CurrentState != SessionState.Active)
                {
                    return this.FailureResponse(
                        $"Cannot send standard reply - Chat is {session.CurrentState}",
                        $"Session is in state {session.CurrentState}").WithStatusCode(HttpStatusCode.BadRequest);
                }

                IpcPipes.Instance.SendStandardReply(model.QueueId, model.SessionGuid, model.ReplyId);
                return this.SuccessResponse();
            }));
        }

        /// <summary>
        /// Binds the same model as SendStandardReply, but only ReplyId is used to fetch the reply
        /// body for editing.
        /// </summary>
        private object GetStandardReplyText(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson((object)parameters, this.BindModel<SendStandardReplyModel>((model, param) =>
            {
                return NancyUtils.JsonResponse(new {text = QueueData.Instance.GetStandardReply(model.ReplyId).body});
            }));
        }

        /// <summary>
        /// Sends agent-edited reply text, along with the reply id it came from. The session must
        /// match both the queue and the guid.
        /// </summary>
        private object SendText(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson((object)parameters, this.BindModel<CustomStandardReplyModel>((model, param) =>
            {
                var session = SessionCache.Instance.AllSessions.FirstOrDefault(s => s.QueueID == model.QueueId && s.SessionGuid == model.SessionGuid);
                if (session == null)
                {
                    return this.FailureResponse("Session does not exist", $"No session found with session GUID {model.SessionGuid}").WithStatusCode(HttpStatusCode.BadRequest);
                }

                IpcPipes.Instance.SendCustomStandardReply(model.QueueId, model.SessionGuid, model.ReplyText, model.ReplyId);
                return this.SuccessResponse();
            }));
        }

        /// <summary>
        /// Forwards a file id and name to a live chat. It applies the same existence and
        /// Waiting/Active state checks as SendStandardReply.
        /// </summary>
        private object SendSessionFile(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters, this.BindModel<SessionFileModel>((model, param) =>
            {
                Log.Debug("Attempting to send file named \"" + model.fileName + " to session " + model.sessionGuid);
                var session = SessionCache.Instance.AllSessions.FirstOrDefault(s => s.QueueID == model.queueID && s.SessionGuid == model.sessionGuid);
                if (session == null)
                {
                    return this.FailureResponse("Session does not exist", $"No session found with session GUID {model.sessionGuid}").WithStatusCode(HttpStatusCode.BadRequest);
                }

                if (session.CurrentState != SessionState.Waiting && session.CurrentState != SessionState.Active)
                {
                    return this.FailureResponse(
                        $"Cannot send file - Chat is {session.CurrentState}",
                        $"Session is in state {session.CurrentState}").WithStatusCode(HttpStatusCode.BadRequest);
                }
                IpcPipes.Instance.SendSessionFile(model.queueID, model.sessionGuid, model.fileName, model.fileID);
                return this.SuccessResponse();
            }));
        }

        /// <summary>
        /// Sets whether the seeker should be sent a transcript. The flag is forwarded as given,
        /// with no session lookup or authentication call here.
        /// </summary>
        private object SetRequestTranscript(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.BindModel<SetRequestTranscriptModel>((model, param) =>
            {
                IpcPipes.Instance.SetTranscriptRequestedForSession(model.QueueId, model.SessionGuid, model.SendTranscriptToSeeker);

                return this.SuccessResponse();
            }));
        }

        private object AddSeekerCommentRating(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.BindModel<AddSeekerCommentRatingModel>((model, param) =>
            {
                // Clamps the rating into 1..5: 7 becomes Min(5,7)=5, and 0 becomes Max(1,0)=1.
                model.Rating = Math.Max(1, Math.Min(5, model.Rating));
                // A null comment is stored as "No comment". An empty string is kept as is.
                model.Comment = model.Comment ?? "No comment";

                // The guid is repaired before storage because plus signs may have arrived as
                // spaces.
                DashboardData.Instance.AddSeekerCommentRatingForSession(
                    SessionGuidUtilities.FixSessionGuid(model.SessionGuid),
                    model.Rating,
                    model.Comment);

                return this.SuccessResponse();
            }));
        }

        private object TagSession(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters, this.BindModel<TagSessionModel>((model, param) =>
            {
                // Returns whatever tag list the data layer reports as affected, so the client can
                // refresh its tags from this response.
                var affectedTags = DashboardData.Instance.TagSession(model.sessionGuid, model.TagId);
                return NancyUtils.JsonResponse(affectedTags);
            }));
        }

        private object RemoveSessionTag(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters, this.BindModel<TagSessionModel>((model, param) =>
            {
                var affectedTags = DashboardData.Instance.RemoveSessionTag(model.sessionGuid, model.TagId);
                return NancyUtils.JsonResponse(affectedTags);
            }));
        }

        private object AddExpertComment(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters, this.BindModel<ExpertCommentModel>((model, param) =>
            {
                // Comments are attributed to the numeric user id of the logged-in caller, looked
                // up from the request username.
                var expertID = ChimeRoleProvider.GetCurrentUserID(NancyUtils.GetUsername(Context));
                Log.DebugFormat("Adding comment to session {0}", model.sessionGuid);
                var comments = DashboardData.Instance.AddExpertComment(model.sessionGuid, model.Comment, expertID);
                return NancyUtils.JsonResponse(comments);
            }));
        }

        private object EditExpertComment(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters, this.BindModel<EditExpertCommentModel>((model, param) =>
            {
                var expertID = ChimeRoleProvider.GetCurrentUserID(NancyUtils.GetUsername(Context));
                // The edit is keyed by session guid and comment id and carries the caller's id.
                // The returned comment list is sent back as JSON.
                var comments = DashboardData.Instance.EditExpertComment(model.sessionGuid, model.CommentId, model.Comment,
                    expertID);
                return NancyUtils.JsonResponse(comments);
            }));
        }

        private object RemoveExpertComment(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters, this.BindModel<RemoveExpertCommentModel>((model, param) =>
            {
                var expertID = ChimeRoleProvider.GetCurrentUserID(NancyUtils.GetUsername(Context));
                // Deletion also passes the caller's id, and the updated comment list is returned.
                var comments = DashboardData.Instance.DeleteExpertComment(model.sessionGuid, model.CommentId, expertID);
                return NancyUtils.JsonResponse(comments);
            }));
        }

        private object ResolveSession(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson2((object)parameters, this.BindModel<SessionResolvedModel>((model, param) =>
            {
                // Stores the resolved flag for the session, whether it is true or false, and
                // replies with a plain success response.
                DashboardData.Instance.ResolveSession(model.sessionGuid, model.IsResolved);
                return this.SuccessResponse();
            }));
        }

        // HostConfig is a hard-coded version of what teams uses but without the fun CSS effects.
        private static readonly AdaptiveCards.Rendering.Html.AdaptiveCardRenderer CardRenderer = new AdaptiveCards.Rendering.Html.AdaptiveCardRenderer
        {
            HostConfig = new AdaptiveCards.Rendering.AdaptiveHostConfig()
            {
                FontTypes = new AdaptiveCards.Rendering.FontTypesConfig()
                {
                    Default = new AdaptiveCards.Rendering.FontStyleConfig(),
                    Monospace = new AdaptiveCards.Rendering.FontStyleConfig() { FontFamily = "monospace" },
                }
            }
        };
    }
}
