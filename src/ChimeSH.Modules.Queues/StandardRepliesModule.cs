/*
 * Serves the HTTP endpoints for a queue's standard replies: list, fetch one, save, delete, export
 * as a JSON file, import from an uploaded JSON file, and list the allowed reply types. Every queue
 * route wraps its work in TryCatchJson2 around MinRoleInQueueJson, which takes the queue id from
 * the route and a minimum role (Advanced, or Admin for delete). Storage goes through
 * QueueData.Instance, and the module holds no per-request state. The list route turns Adaptive
 * Card replies into HTML on the server. Export returns the raw stored replies, and import writes
 * each one back into the target queue, gathering an error for each reply that fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AdaptiveCards;
using AdaptiveCards.Rendering;
using AdaptiveCards.Rendering.Html;
using Chime.Enums;
using ChimeSH.Model.Queues;
using DataLayer;
using DataLayer.DTOs;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using Newtonsoft.Json;

namespace ChimeSH.Modules.Queues
{
    public class StandardRepliesModule : NancyModule
    {
        /// <summary>
        /// The logger is keyed to the declaring type, so Warn and Error entries from this module
        /// carry this class's name.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One static renderer serves every request. Its host config gives the default font style
        /// no settings and sets only the monospace font family. That decides the fonts in the HTML
        /// that the list route builds for card replies.
        /// </summary>
        private static readonly AdaptiveCardRenderer AdaptiveCardRenderer = new AdaptiveCardRenderer
            {HostConfig = new AdaptiveHostConfig {FontTypes = new FontTypesConfig {Default = new FontStyleConfig(), Monospace = new FontStyleConfig {FontFamily = "monospace"}}}};

        public StandardRepliesModule()
        {
            this.RequiresMSOwinAuthentication();

            Get["/Queue/{id}/replies"] = GetQueueStandardReplies;

            // This path is shared with the DELETE route below, and the HTTP verb picks the
            // handler. Both handlers check that the reply belongs to the queue before they act.
            Get["/Queue/{id}/reply/{replyID}"] = GetStandardReply;

            // This path has no replyID. The reply to save, with its own fields, comes from the
            // request body, and only the queue id comes from the route.
            Post["/Queue/{id}/reply"] = SaveStandardReply;

            Delete["/Queue/{id}/reply/{replyID}"] = DeleteStandardReply;

            // This route is outside the /Queue/{id} pattern, so it carries no queue id and its
            // handler does no per-queue role check.
            Get["/Queues/GetSRTypes"] = GetStandardReplyTypes;

            // GET and POST share this path: GET exports the queue's replies as a file and POST
            // imports a file into the queue.
            Get["/Queue/{id}/replies/json"] = GetQueueStandardRepliesExport;

            Post["/Queue/{id}/replies/json"] = ImportStandardReplies;
        }
        /// <summary>
        /// Requires the Advanced role in the route's queue. The reply is returned only if its id is
        /// among that queue's replies, so a reply id from another queue is rejected with a failure
        /// response instead of being read through this queue's URL.
        /// </summary>
        private object GetStandardReply(dynamic parameters)
        {
            return this.TryCatchJson2((object) parameters, this.MinRoleInQueueJson((int) parameters.id, MaxRolePermissions.Advanced, _ =>
                                                                                                                            {
                                                                                                                                if (!ReplyBelongsToQueue(parameters))
                                                                                                                                {
                                                                                                                                    return this.FailureResponse($"No standard reply with ID {parameters.replyID} in queue {parameters.id}", "Invalid standard reply ID");
                                                                                                                                }

                                                                                                                                return NancyUtils.JsonResponse(QueueData.Instance.GetStandardReply(parameters.replyID));
                                                                                                                            }));
        }

        /// <summary>
        /// Loads every reply for the queue and scans them for the requested id, so the cost grows
        /// with the size of the queue. The route value is cast to int before the comparison,
        /// because QueueStandardReply.id is compared as a number.
        /// </summary>
        private static bool ReplyBelongsToQueue(dynamic parameters)
        {
            List<QueueStandardReply> replies = QueueData.Instance.GetStandardRepliesForQueue(parameters.id);
            int replyId = (int) parameters.replyID;
            return replies.Any(r => r.id == replyId);
        }

        /// <summary>
        /// Requires the Advanced role in the route's queue. The body is bound to
        /// SaveStandardReplyModel, and only its reply member is passed on with the route's queue
        /// id. No membership check is made here.
        /// </summary>
        private object SaveStandardReply(dynamic parameters)
        {
            return this.TryCatchJson2((object) parameters, this.MinRoleInQueueJson((int) parameters.id, MaxRolePermissions.Advanced, _ =>
                                                                                                                            {
                                                                                                                                QueueData.Instance.SaveStandardReplyForQueue(parameters.id, this.Bind<SaveStandardReplyModel>().reply);

                                                                                                                                return this.SuccessResponse();
                                                                                                                            }));
        }

        /// <summary>
        /// Delete is the only route that needs the Admin role rather than Advanced. The membership
        /// check runs first, so a reply id that is not in this queue returns a failure and nothing
        /// is deleted.
        /// </summary>
        private object DeleteStandardReply(dynamic parameters)
        {
            return this.TryCatchJson2((object) parameters, this.MinRoleInQueueJson((int) parameters.id, MaxRolePermissions.Admin, _ =>
                                                                                                                       {
                                                                                                                           if (!ReplyBelongsToQueue(parameters))
                                                                                                                           {
                                                                                                                               return this.FailureResponse($"No standard reply with ID {parameters.replyID} in queue {parameters.id}", "Invalid standard reply ID");
                                                                                                                           }

                                                                                                                           QueueData.Instance.DeleteStandardReply(parameters.replyID);

                                                                                                                           return this.SuccessResponse();
                                                                                                                       }));
        }

        /// <summary>
        /// Lists the queue's replies for display. A queue id of -1 gets an empty list at once
        /// without reaching the data layer. Card replies are rendered to HTML before they are sent.
        /// </summary>
        private object GetQueueStandardReplies(dynamic parameters)
        {
            return this.TryCatchJson2((object) parameters, this.MinRoleInQueueJson((int) parameters.id, MaxRolePermissions.Advanced, _ =>
                                                                                                                           {
                                                                                                                               var queueId = parameters.id;
                                                                                                                               // parameters.id is dynamic here, so this compares
                                                                                                                               // the route value with -1 at runtime. For example,
                                                                                                                               // /Queue/-1/replies returns [] while
                                                                                                                               // /Queue/7/replies loads queue 7.
                                                                                                                               if (queueId == -1)
                                                                                                                               {
                                                                                                                                   return NancyUtils.JsonResponse(new List<QueueStandardReply>());
                                                                                                                               }

                                                                                                                               List<QueueStandardReply> standardReplies = QueueData.Instance.GetStandardRepliesForQueue(queueId);

                                                                                                                               // Render Adaptive Card types (so we don't have to do it on the client)
                                                                                                                               foreach (var standardReply in standardReplies.Where(r => r.type == 1))
                                                                                                                               {
                                                                                                                                   // Each card is parsed and rendered on its own. If
                                                                                                                                   // one card fails, it keeps its raw JSON body and a
                                                                                                                                   // warning is logged, while the rest of the list
                                                                                                                                   // still renders and is returned.
                                                                                                                                   try
                                                                                                                                   {
                                                                                                                                       var cardContent = AdaptiveCard.FromJson(standardReply.body);

                                                                                                                                       RenderedAdaptiveCard cardResult = AdaptiveCardRenderer.RenderCard(cardContent.Card);

                                                                                                                                       // The rendered HTML replaces the body only on the
                                                                                                                                       // object in this response, and nothing here saves it
                                                                                                                                       // back. The export route therefore still returns the
                                                                                                                                       // card JSON, not HTML.
                                                                                                                                       standardReply.body = cardResult.Html.ToString();
                                                                                                                                   }
                                                                                                                                   catch (Exception e)
                                                                                                                                   {
                                                                                                                                       Log.Warn($"{nameof(GetQueueStandardReplies)}(): Error parsing adaptive card standard reply ID={standardReply.id}, name={standardReply.name}", e);
                                                                                                                                   }
                                                                                                                               }

                                                                                                                               return NancyUtils.JsonResponse(standardReplies);
                                                                                                                           }));
        }
        /// <summary>
        /// Unlike the list route, a queue id of -1 is treated as an error here, because there is
        /// nothing to export.
        /// </summary>
        private object GetQueueStandardRepliesExport(dynamic parameters)
        {
            return this.TryCatchJson2((object) parameters, this.MinRoleInQueueJson((int) parameters.id, MaxRolePermissions.Advanced, _ =>
                                                                                                                           {
                                                                                                                               var queueId = parameters.id;
                                                                                                                               if (queueId == -1)
                                                                                                                               {
                                                                                                                                   return this.FailureResponse($"No queue with Queue ID {queueId}", "Invalid queue ID");
                                                                                                                               }

                                                                                                                               // Replies go out as stored, ids and all, with no
                                                                                                                               // card rendering, so the file holds the same shape
                                                                                                                               // that the import route reads back.
                                                                                                                               var standardReplies = QueueData.Instance.GetStandardRepliesForQueue(queueId);

                                                                                                                               // The download name is built from the route's queue
                                                                                                                               // id. For queue 7 it is "7-standardReplies.json".
                                                                                                                               return NancyUtils.JsonFileResponse($"{queueId}-standardReplies.json", standardReplies);
                                                                                                                           }));
        }

        /// <summary>
        /// Uses TryCatchJson rather than TryCatchJson2 and applies no role check. Of all the types
        /// returned by the data layer, only those whose Value is TXT, Video, WebLink or Card are
        /// passed on, and any other type is left out of the response.
        /// </summary>
        private object GetStandardReplyTypes(dynamic parameters)
        {
            return NancyModuleExtensions.TryCatchJson(this, (object) parameters, _ => NancyUtils.JsonResponse(QueueData.Instance.GetStandardReplyTypes().Where(s => s.Value == "TXT"
                                                                                                                                                         || s.Value == "Video"
                                                                                                                                                         || s.Value == "WebLink"
                                                                                                                                                         || s.Value == "Card").ToList()));
        }

        /// <summary>
        /// Requires the Advanced role in the target queue. Only the first uploaded file is read,
        /// and any further files in the request are ignored.
        /// </summary>
        private object ImportStandardReplies(dynamic parameters)
        {
            return this.TryCatchJson2((object) parameters, this.MinRoleInQueueJson((int) parameters.id, MaxRolePermissions.Advanced, _ =>
                                                                                                                           {
                                                                                                                               var queueId = parameters.id;

                                                                                                                               // FirstOrDefault gives null when the request has no
                                                                                                                               // files, which the next check turns into a failure
                                                                                                                               // response.
                                                                                                                               HttpFile file = Request.Files.FirstOrDefault();

                                                                                                                               if (file == null)
                                                                                                                               {
                                                                                                                                   return this.FailureResponse("No file provided!");
                                                                                                                               }
                                                                                                                               using (StreamReader reader = new StreamReader(file.Value))
                                                                                                                               {
                                                                                                                                   // The whole file is read into memory and parsed as a
                                                                                                                                   // JSON array of replies, the same shape that the
                                                                                                                                   // export route writes.
                                                                                                                                   List<QueueStandardReply> standardReplies = JsonConvert.DeserializeObject<List<QueueStandardReply>>(reader.ReadToEnd());

                                                                                                                                   List<string> errors = new List<string>();

                                                                                                                                   foreach (QueueStandardReply standardReply in standardReplies)
                                                                                                                                   {
                                                                                                                                       try
                                                                                                                                       {
                                                                                                                                           // The id taken from the file is cleared before
                                                                                                                                           // saving, so an id from the exported queue is not
                                                                                                                                           // carried into this queue's save.
                                                                                                                                           standardReply.id = 0;
                                                                                                                                           // Each reply is saved on its own call. A failure
                                                                                                                                           // does not stop the loop, and the next reply is
                                                                                                                                           // still tried.
                                                                                                                                           QueueData.Instance.SaveStandardReplyForQueue(queueId, standardReply);
                                                                                                                                       }
                                                                                                                                       catch (Exception ex)
                                                                                                                                       {
                                                                                                                                           // The log entry names the method where the exception
                                                                                                                                           // was thrown, and the user-facing error line names
                                                                                                                                           // the reply, so the two can be matched.
                                                                                                                                           Log.Error("Exception in " + ex.TargetSite.Name, ex);
                                                                                                                                           errors.Add("Standard reply: " + standardReply.name + " - Unable to create reply: " + ex.Message);
                                                                                                                                       }
                                                                                                                                   }

                                                                                                                                   // The import is not all-or-nothing, because replies
                                                                                                                                   // saved before or after a failure stay saved. For
                                                                                                                                   // example, if a file has three replies and the
                                                                                                                                   // second fails, the first and third are stored and
                                                                                                                                   // the response is a failure whose detail has one
                                                                                                                                   // line for the second.
                                                                                                                                   if (errors.Count > 0)
                                                                                                                                   {
                                                                                                                                       // The error strings are joined with AppendLine, so
                                                                                                                                       // the failure detail has one line per reply that
                                                                                                                                       // could not be created.
                                                                                                                                       return this.FailureResponse("Unable to import all standard replies", errors.Aggregate(new StringBuilder(), (builder, s) => builder.AppendLine(s)).ToString());
                                                                                                                                   }
                                                                                                                               }

                                                                                                                               // Success is returned only when every reply in the
                                                                                                                               // file was saved without an exception.
                                                                                                                               return this.SuccessResponse();
                                                                                                                           }));
        }
    }
}
