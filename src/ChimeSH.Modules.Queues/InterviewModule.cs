/*
 * Serves HTTP endpoints for editing the interview attached to a queue, a set of dialog nodes that
 * each hold an Adaptive Card and reply choices. It also has editor helpers that preview a node as
 * HTML, create a blank node and list option values. Writes bind a definition from the request body
 * or read it from an uploaded file, check it with ValidateInterviewDef, then merge it into the
 * stored node rows with SaveInterview, which commits only when no errors arose. Reads and exports
 * go through GetInterviewDef, and queue-scoped routes run inside TryCatchJson2 plus a per-queue
 * role check. PathRecord, DialogPath, CheckForOrphanDialogs and CheckDialogPaths walk the node
 * graph to warn about unreachable dialogs and to log paths from the root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using AdaptiveCards;
using AdaptiveCards.Rendering;
using AdaptiveCards.Rendering.Html;
using Chime.Enums;
using Chime.Interviews.Data;
using Chime.Interviews.Runtime;
using Chime.Utils;
using DataLayer;
using DataLayer.Data;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;
using log4net;
using Newtonsoft.Json;
using Nancy;
using Nancy.Security;
using IInterviewResult = Chime.Interviews.Runtime.IInterviewResult;
using InterviewNode = Chime.Interviews.Runtime.InterviewNode;
using Interview = DataLayer.Data.Interview;

namespace ChimeSH.Modules.Queues
{
    public class InterviewModule : NancyModule
    {
        /// <summary>
        /// Logger keyed to this module's type; validation failures, save events and path-analysis
        /// results are written here.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One renderer shared by all requests, assigned once in the static constructor at the end
        /// of the class so RenderNode can use it without setting it up.
        /// </summary>
        private static readonly AdaptiveCardRenderer AdaptiveCardRenderer;


        public InterviewModule()
        {
            // Set before any route is registered, so every endpoint here needs an
            // OWIN-authenticated user; queue-scoped routes add a per-queue role check on top.
            this.RequiresMSOwinAuthentication();

            // get interview by queue id
            Get["/Queue/{id:int}/interview"] = GetInterviewForQueue;

            // get and export interview by queue id
            Get["/Queue/{id:int}/interview/export"] = ExportInterview;

            // upload interview by queue id 
            Post["/Queue/{id:int}/interview/upload"] = UploadInterview;

            // save interview by queue id
            Post["/Queue/{id:int}/interview"] = SaveInterviewForQueue;

            // remove interview by queue id
            Delete["/Queue/{id:int}/interview"] = RemoveInterview;

            // validate interview for queue id
            Post["/Queue/{id:int}/interview/validate"] = ValidateInterview;

            // render node
            Post["/Queue/interview/renderNode"] = RenderNode;

            // new node
            Post["/Queue/interview/newNode"] = NewNode;

            // get interview node options
            Get["/Queue/interview/options/{id:int}"] = GetOptions;
        }

        private object RemoveInterview(object parameters)
        {
            // The {id:int} route constraint guarantees an integer here; it is read outside the
            // wrapper because MinRoleInQueueJson needs the queue ID to check the caller's role.
            int queueId = ((dynamic)parameters).id;
            // Needs QueueEdit on the queue. A queue with no interview is not an error: the handler
            // still returns success, so a repeated delete also succeeds.
            return this.TryCatchJson2(parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.QueueEdit, o =>
            {
                using (QMLyncDataContext context = DataExtensions.GetContext())
                {
                    Interview interview = context.Interviews.SingleOrDefault(i => i.QueueID == queueId);
                    if (interview != null)
                    {
                        // The interview and its node rows are queued for deletion on the same
                        // context and sent together by one SubmitChanges call.
                        context.Interviews.DeleteOnSubmit(interview);
                        context.InterviewNodes.DeleteAllOnSubmit(interview.InterviewNodes);
                        context.SubmitChanges();
                    }
                }

                return this.SuccessResponse();
            }));
        }


        private object GetInterviewForQueue(object parameters)
        {
            int queueId = ((dynamic)parameters).id;
            // Reading needs only QueueConfigure; a queue without an interview gets an empty
            // InterviewDef rather than a failure.
            return this.TryCatchJson2(parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.QueueConfigure, o =>
            {
                return NancyUtils.JsonResponse(GetInterviewDef(queueId));
            }));
        }

        private object ExportInterview(object parameters)
        {
            int queueId = ((dynamic)parameters).id;


            return this.TryCatchJson2(parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.QueueConfigure, o =>
            {
                var interview = GetInterviewDef(queueId);

                // Same data as the plain GET, sent as a downloadable JSON file; queue 12 produces
                // 12-interview.json.
                return NancyUtils.JsonFileResponse($"{queueId}-interview.json", interview);
            }));
        }

        private object UploadInterview(object parameters)
        {
            int queueId = ((dynamic)parameters).id;

            // Upload is gated by QueueConfigure, while the JSON save route below needs QueueEdit.
            return this.TryCatchJson2(parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.QueueConfigure, o =>
            {
                // Only the first file of the multipart request is read; any others are ignored.
                HttpFile file = Request.Files.FirstOrDefault();
                if (file == null)
                    return this.FailureResponse("No file provided!");

                using (StreamReader reader = new StreamReader(file.Value))
                {
                    var fileContents = reader.ReadToEnd();

                    InterviewDef def =
                        JsonConvert.DeserializeObject<InterviewDef>(fileContents);

                    // Structural checks run first; a failing definition never reaches
                    // SaveInterview, and all messages are joined with CRLF into one failure
                    // detail.
                    var validationErrors = ValidateInterviewDef(def, queueId);

                    if (validationErrors.Any())
                    {
                        Log.Error("Errors validating interview: \r\n" + string.Join("\r\n", validationErrors));
                        return this.FailureResponse("Please correct these issues with this interview",
                            string.Join("\r\n", validationErrors));
                    }

                    // SaveInterview reports card-parse and database problems through its out list
                    // instead of throwing, so the list must be checked again; this call replaces
                    // the earlier, empty list.
                    SaveInterview(queueId, def, out validationErrors);
                    if (validationErrors.Any())
                    {
                        Log.Error("Errors validating interview: \r\n" + string.Join("\r\n", validationErrors));
                        return this.FailureResponse("Please correct these issues with this interview",
                            string.Join("\r\n", validationErrors));
                    }

                    return this.SuccessResponse();
                }
            }));
        }

        private object SaveInterviewForQueue(object parameters)
        {
            int queueId = ((dynamic)parameters).id;
            // Model binding maps the request body to an InterviewDef before the handler runs; the
            // flow then mirrors UploadInterview.
            return this.TryCatchJson2(parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.QueueEdit,
                this.BindModel<InterviewDef>((def, o) =>
                {
                    // A missing description becomes an empty string before validation and storage,
                    // so interviews saved through this route never store a null Description.
                    def.Description = def.Description ?? string.Empty;

                    List<string> errors = ValidateInterviewDef(def, queueId);

                    if (errors.Any())
                    {
                        Log.Error("Errors validating interview: \r\n" + string.Join("\r\n", errors));
                        return this.FailureResponse("Please correct these issues with this interview",
                            string.Join("\r\n", errors));
                    }


                    // Saving starts only once validation passed; errors from here come from
                    // Adaptive Card parsing or the database.
                    SaveInterview(queueId, def, out errors);
                    if (errors.Any())
                    {
                        Log.Error("Errors validating interview: \r\n" + string.Join("\r\n", errors));
                        return this.FailureResponse("Please correct these issues with this interview",
                            string.Join("\r\n", errors));
                    }

                    return this.SuccessResponse();
                })));
        }

        private object ValidateInterview(object parameters)
        {
            int queueId = ((dynamic)parameters).id;
            return this.TryCatchJson2(parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.QueueEdit,
                this.BindModel<InterviewDef>((def, o) =>
                {
                    // Dry run: the same checks as saving, but nothing is written, and success
                    // means only that ValidateInterviewDef found no problems.
                    List<string> errors = ValidateInterviewDef(def, queueId);
                    if (errors.Any())
                    {
                        Log.Error("Errors validating interview: \r\n" + string.Join("\r\n", errors));
                        return this.FailureResponse("Please correct these issues with this interview",
                            string.Join("\r\n", errors));
                    }

                    return this.SuccessResponse();
                })));
        }

        /// <summary>
        /// Response body for RenderNode: the card as HTML plus any parser warnings, already
        /// formatted as HTML lines.
        /// </summary>
        public class RenderedCardResult
        {
            public string CardHtml { get; set; }
            public string Warnings { get; set; }

            /// <summary>
            /// True when the parser produced at least one warning, since Warnings stays null
            /// otherwise.
            /// </summary>
            public bool HasWarnings
            {
                get { return !string.IsNullOrEmpty(Warnings); }
            }
        }

        private object RenderNode(object parameters)
        {
            // Previews one node without touching the database or checking queue roles: parse the
            // card JSON, add reply inputs and actions from the node's choices, then render to
            // HTML.
            return this.TryCatchJson2(parameters,
                this.BindModel<InterviewNodeDef>((node, o) =>
                {
                    RenderedCardResult result = new RenderedCardResult();
                    var parseResult = AdaptiveCard.FromJson(node.CardJson);

                    if (parseResult.Warnings.Any())
                    {
                        // Each warning is appended in order as "Code: Message<br/>", so two
                        // warnings give two HTML lines ready to drop into the page.
                        result.Warnings = parseResult.Warnings.Aggregate(string.Empty,
                            (s, warning) => $"{s}{warning.Code}: {warning.Message}<br/>");
                    }

                    AdaptiveCard card = parseResult.Card;

                    // adorn the card with "Choice" inputs for the interview replies
                    if (node.Choices.Count > 1)
                    {
                        // A choice set is added only for two or more choices in Radio or Combo
                        // style; Buttons style is handled through card actions further down.
                        if (node.ChoiceStyle == InterviewChoiceStyle.Radio ||
                            node.ChoiceStyle == InterviewChoiceStyle.Combo)
                        {
                            List<AdaptiveChoice> choices = new List<AdaptiveChoice>();
                            // Options are numbered from 1, and the number is both the label prefix
                            // and the submitted value: choices A, B, C with B marked default give
                            // titles "1) A", "2) B", "3) C", values "1" to "3", and a preselected
                            // "2".
                            int optionNumber = 1;
                            int? defaultChoice = null;
                            foreach (InterviewChoiceDef c in node.Choices)
                            {
                                var choice = new AdaptiveChoice()
                                {
                                    Title = $"{optionNumber}) {c.Title}",
                                    Value = optionNumber.ToString()
                                };

                                // Only the first choice flagged IsDefault counts; later flags are
                                // ignored because defaultChoice is already set.
                                if (!defaultChoice.HasValue && c.IsDefault)
                                {
                                    defaultChoice = optionNumber;
                                }

                                choices.Add(choice);

                                optionNumber++;
                            }

                            // Id "Choice" is the same key the submit actions below put in their
                            // DataJson, so the reply arrives under one name whichever control the
                            // user used.
                            var selection = new AdaptiveChoiceSetInput()
                            {
                                Id = "Choice",
                                Choices = choices
                            };
                            // Combo maps to the compact dropdown style, Radio to the expanded list
                            // of options.
                            if (node.ChoiceStyle == InterviewChoiceStyle.Combo)
                            {
                                selection.Style = AdaptiveChoiceInputStyle.Compact;
                            }
                            else
                            {
                                selection.Style = AdaptiveChoiceInputStyle.Expanded;
                            }

                            if (defaultChoice.HasValue)
                                selection.Value = defaultChoice.ToString();

                            card.Body.Add(selection);
                        }
                    }

                    // Actions are rebuilt when there are several choices, when the card body
                    // already holds an input element, or for Buttons style; otherwise the card
                    // keeps whatever actions its JSON defined.
                    if (node.Choices.Count > 1 ||
                        card.Body.Any(e => e.ContainsAdaptiveInput()) ||
                        node.ChoiceStyle == InterviewChoiceStyle.Buttons)
                    {
                        // Buttons style replaces all card actions with one button per choice.
                        if (node.ChoiceStyle == InterviewChoiceStyle.Buttons)
                        {
                            card.Actions = new List<AdaptiveAction>();

                            // The index is zero based, so each payload carries i + 1 to match the
                            // 1-based numbering of the choice set; the third choice sends
                            // {"Choice":"3"}.
                            for (int i = 0; i < node.Choices.Count; i++)
                            {
                                var choice = node.Choices[i];
                                if (choice.Type != InterviewChoiceType.SubmitUrl)
                                {
                                    card.Actions.Add(
                                        new AdaptiveSubmitAction()
                                        {
                                            Title = choice.Title,
                                            DataJson =
                                                $"{{\"Choice\":\"{i + 1}\"}}"
                                        });
                                }
                                else
                                {
                                    // SubmitUrl choices open their Argument as a link instead of
                                    // submitting; the Uri constructor throws for text that is not
                                    // a valid absolute URI, ending this render with an exception.
                                    card.Actions.Add(new AdaptiveOpenUrlAction()
                                    {
                                        Title = choice.Title,
                                        Url = new Uri(choice.Argument)
                                    });
                                }
                            }
                        }
                        else
                        {
                            // Reached with a single choice only when the body contains an input,
                            // since one choice fails the count test above; that choice is added as
                            // a submit button next to any actions the card already had.
                            if (node.Choices.Count == 1)
                            {
                                card.Actions.Add(new AdaptiveSubmitAction()
                                {
                                    Title = node.Choices[0].Title,
                                    DataJson =
                                        "{\"Choice\":\"1\"}"
                                });
                            }
                            else
                            {
                                // Any other choice count gets one plain submit button labelled
                                // with SubmitLabel, replacing the card's own actions.
                                card.Actions = new List<AdaptiveAction>()
                                {
                                    new AdaptiveSubmitAction() { Title = node.SubmitLabel }
                                };
                            }
                        }
                    }

                    // The shared renderer's host configuration, including its monospace font
                    // family, applies to every preview.
                    RenderedAdaptiveCard renderedCard = AdaptiveCardRenderer.RenderCard(card);
                    result.CardHtml = renderedCard.Html.ToString();

                    return NancyUtils.JsonResponse(result);
                }));
        }

        /// <summary>
        /// Request body for NewNode; only the new node's ID is sent.
        /// </summary>
        public class NewNodeArgs
        {
            public string ID { get; set; }
        }

        private object NewNode(object parameters)
        {
            return this.TryCatchJson2(parameters, this.BindModel<NewNodeArgs>((args, o) =>
            {
                // Builds a default node definition for the editor; nothing is stored and the ID is
                // not compared with existing nodes.
                var nodeDef = InterviewNodeDef.CreateNew(args.ID);

                return NancyUtils.JsonResponse(nodeDef);
            }));
        }

        private object GetOptions(object parameters)
        {
            // Supplies dropdown values for the node editor: all queues, all registered bots,
            // routing tags and timeout actions.
            return this.TryCatchJson2(parameters, o =>
            {
                List<QueueGridData> queues = QueueData.Instance.GetQueues();
                List<BotRegistryInfo> bots = AdminData.Instance.GetBots(false);
                IBestMatchData bestMatchData = BestMatchData.Instance;
                // The route id is treated as the queue whose routing tags are listed.
                List<SkillTag> tags = bestMatchData.GetQueueRoutingTags((int)((dynamic)parameters).id);
                return NancyUtils.JsonResponse(new
                {
                    queues = queues.Select(q => new { Key = q.name, Value = q.id.ToString() }).ToList(),
                    bots = bots.Select(b => new { Key = b.BotName, Value = b.BotId }).ToList(),
                    skills = tags.Select(t => new { Key = t.Text, Value = t.BestMatchID }),
                    timeoutActions = Enum.GetValues(typeof(InterviewTimeoutAction)).Cast<InterviewTimeoutAction>().Distinct()
                        .Select(s => new
                        {
                            Key = Regex.Replace(s.ToString(), "([A-Z])", " $1").Trim(), Value = (int)s
                        }).ToList()
                });
            });
        }


        #region Validation/Save

        /// <summary>
        /// Collects readable problems instead of stopping at the first; an empty list means the
        /// definition may be saved. Queue and bot references are checked against what exists at
        /// call time.
        /// </summary>
        private static List<string> ValidateInterviewDef(InterviewDef def, int queueId)
        {
            List<string> errors = new List<string>();
            // An empty root ID also triggers the next check unless some node has an empty ID, so
            // one root problem can yield two messages.
            if (string.IsNullOrEmpty(def.RootNodeId))
            {
                errors.Add("Error: Root dialog node is not defined");
            }

            // With no nodes at all, All returns true and this error is reported.
            if (def.Nodes.All(n => n.ID != def.RootNodeId))
            {
                errors.Add("Error: Root dialog node is not set to a valid dialog node");
            }

            // IDs are gathered in a first pass so GotoNode targets can be checked in the second
            // pass even when they point forward in the list; each extra occurrence of an ID is
            // reported once.
            HashSet<string> nodeIds = new HashSet<string>();
            foreach (InterviewNodeDef node in def.Nodes)
            {
                if (!nodeIds.Add(node.ID))
                {
                    errors.Add("Error: duplicate dialog node id \"" + node.ID + "\"");
                }
            }

            List<QueueGridData> queues = QueueData.Instance.GetQueues();
            List<BotRegistryInfo> bots = AdminData.Instance.GetBots(false);


            foreach (InterviewNodeDef node in def.Nodes)
            {
                // Each node needs at least one choice, or nothing can move the dialog on from it.
                if (node.Choices.Count == 0)
                {
                    errors.Add("Dialog \"" + node.ID + "\": Error: No options defined on dialog");
                }
                else
                {
                    foreach (InterviewChoiceDef choice in node.Choices)
                    {
                        if (choice.Type == InterviewChoiceType.GotoNode)
                        {
                            if (!nodeIds.Contains(choice.Argument))
                            {
                                errors.Add("Dialog \"" + node.ID + "\": Error: Option \"" + choice.Title +
                                           "\" leads to non-existent dialog \"" +
                                           choice.Argument + "\"");
                            }
                        }

                        // The argument is parsed once per queue compared; non-numeric text makes
                        // int.Parse throw instead of adding a message, and with no queues the
                        // predicate never runs and the error is added.
                        if (choice.Type == InterviewChoiceType.QueueRoute &&
                            queues.All(q => q.id != int.Parse(choice.Argument)))
                        {
                            errors.Add("Dialog \"" + node.ID + "\": Error: Option \"" + choice.Title +
                                       "\" routes to non-existent queue \"" +
                                       choice.Argument + "\"");
                        }

                        // Bot IDs are compared as exact, case-sensitive strings.
                        if (choice.Type == InterviewChoiceType.TransferToBot &&
                            bots.All(b => b.BotId != choice.Argument))
                        {
                            errors.Add("Dialog \"" + node.ID + "\": Error: Option \"" + choice.Title +
                                       "\" routes to non existent bot \"" +
                                       choice.Argument + "\"");
                        }

                        // Only emptiness is checked here; whether the text forms a valid URL is
                        // first tested when RenderNode builds a Uri from it.
                        if (choice.Type == InterviewChoiceType.SubmitUrl)
                        {
                            if (string.IsNullOrEmpty(choice.Argument))
                            {
                                errors.Add("Dialog \"" + node.ID + "\": Error: Option \"" + choice.Title +
                                           "\" needs a valid URL argument: \"" +
                                           choice.Argument + "\"");
                            }
                        }
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Breadth-first walk over GotoNode choices starting at the root; other result types are
        /// not followed. First throws if the root or a target ID is missing, which are the
        /// conditions ValidateInterviewDef reports.
        /// </summary>
        private static void CheckForOrphanDialogs(InterviewDef def, List<string> errors)
        {
            // The root is marked visited up front so choices leading back to it are never queued.
            HashSet<string> visitedNodeIds = new HashSet<string> { def.RootNodeId };
            Queue<string> unvisitedNodeIds = new Queue<string>();

            foreach (
                InterviewChoiceDef choice in def.Nodes.First(n => n.ID == def.RootNodeId)
                    .Choices.Where(c => c.Type == InterviewChoiceType.GotoNode))
            {
                unvisitedNodeIds.Enqueue(choice.Argument);
            }


            while (unvisitedNodeIds.Count > 0)
            {
                string nodeId = unvisitedNodeIds.Dequeue();

                // Nodes are marked on dequeue, not on enqueue, so a node reachable by two choices
                // can be queued and expanded twice; the visited set still grows with each new ID,
                // so the walk ends.
                visitedNodeIds.Add(nodeId);

                foreach (InterviewChoiceDef choice in def.Nodes.First(n => n.ID == nodeId)
                    .Choices.Where(c => c.Type == InterviewChoiceType.GotoNode))
                {
                    if (!visitedNodeIds.Contains(choice.Argument))
                    {
                        unvisitedNodeIds.Enqueue(choice.Argument);
                    }
                }
            }

            // Messages start with "Warning:" to set them apart from the "Error:" entries of
            // ValidateInterviewDef.
            foreach (InterviewNodeDef node in def.Nodes)
            {
                if (!visitedNodeIds.Contains(node.ID))
                {
                    errors.Add("Warning: Dialog \"" + node.ID + "\" is not reachable from root dialog \"" +
                               def.RootNodeId + "\"");
                }
            }
        }

        /// <summary>
        /// One step of a dialog path: leaving From through the choice Edge and arriving at To,
        /// which is null when the choice's result leads to no further node.
        /// </summary>
        private class PathRecord : IEquatable<PathRecord>
        {
            public InterviewNode From { get; set; }
            public InterviewChoice Edge { get; set; }
            public InterviewNode To { get; set; }

            public PathRecord(InterviewNode from, InterviewChoice edge, InterviewNode to)
            {
                From = from;
                Edge = edge;
                To = to;
            }

            /// <summary>
            /// Shows only the source node and the choice with its command; the target is left out.
            /// </summary>
            public override string ToString()
            {
                return "(\"" + From.ID + "\" -> \"" + Edge.Title + "\"[" + Edge.Command + "] )";
            }

            /// <summary>
            /// Builds one record per choice of node, resolving relative results: GotoRoot points at
            /// root, GoBack at previous, GotoNode at the node looked up by ID (the indexer throws
            /// for an unknown ID), and any other result gets a null target.
            /// </summary>
            public static List<PathRecord> GetEdgeRecords(InterviewNode node, InterviewNode root,
                InterviewNode previous, Dictionary<string, InterviewNode> allNodes)
            {
                List<PathRecord> edgeRecords = new List<PathRecord>();
                foreach (InterviewChoice choice in node.Choices)
                {
                    IInterviewResult result = choice.GetResult();
                    if (result is GotoRootResult)
                    {
                        edgeRecords.Add(new PathRecord(node, choice, root));
                    }
                    else if (result is GoBackResult)
                    {
                        edgeRecords.Add(new PathRecord(node, choice, previous));
                    }
                    else if (result is GotoNodeResult gotoNodeResult)
                    {
                        InterviewNode gotoNode = allNodes[gotoNodeResult.NodeID];

                        edgeRecords.Add(new PathRecord(node, choice, gotoNode));
                    }
                    else
                    {
                        edgeRecords.Add(new PathRecord(node, choice, null));
                    }
                }

                return edgeRecords;
            }

            /// <summary>
            /// Records are equal when source, choice and target are all equal; To goes through
            /// static Equals because it may be null. DialogPath.Contains relies on this to spot a
            /// step already taken.
            /// </summary>
            public bool Equals(PathRecord other)
            {
                if (ReferenceEquals(null, other))
                {
                    return false;
                }

                if (ReferenceEquals(this, other))
                {
                    return true;
                }

                return From.Equals(other.From) && Edge.Equals(other.Edge) && Equals(To, other.To);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj))
                {
                    return false;
                }

                if (ReferenceEquals(this, obj))
                {
                    return true;
                }

                if (obj.GetType() != GetType())
                {
                    return false;
                }

                return Equals((PathRecord)obj);
            }

            /// <summary>
            /// Combines the three parts with the multiplier 397 in an unchecked block so overflow
            /// wraps instead of throwing; a null To contributes 0.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hashCode = From.GetHashCode();
                    hashCode = (hashCode * 397) ^ Edge.GetHashCode();
                    hashCode = (hashCode * 397) ^ (To != null ? To.GetHashCode() : 0);
                    return hashCode;
                }
            }

            /// <summary>
            /// The static object.Equals handles null operands and otherwise calls the overridden
            /// Equals.
            /// </summary>
            public static bool operator ==(PathRecord left, PathRecord right)
            {
                return Equals(left, right);
            }

            public static bool operator !=(PathRecord left, PathRecord right)
            {
                return !Equals(left, right);
            }
        }

        /// <summary>
        /// A sequence of steps from the root, handled by CheckDialogPaths as one branch of its
        /// breadth-first search.
        /// </summary>
        private class DialogPath
        {
            public List<PathRecord> Path { get; set; } = new List<PathRecord>();

            /// <summary>
            /// Target of the last step, or null when the path is empty or its last step ended the
            /// dialog.
            /// </summary>
            public InterviewNode CurrentNode
            {
                get { return Path.LastOrDefault()?.To; }
            }

            /// <summary>
            /// The node the last step left; a GoBack choice taken next leads there.
            /// </summary>
            public InterviewNode PreviousNode
            {
                get { return Path.LastOrDefault()?.From; }
            }

            public bool Terminates { get; set; }

            public void AddStep(PathRecord record)
            {
                Path.Add(record);
            }

            public bool Contains(PathRecord record)
            {
                return Path.Contains(record);
            }

            /// <summary>
            /// Copies the list so forks can grow independently; the records themselves are shared,
            /// and Terminates is not carried over.
            /// </summary>
            public DialogPath Copy()
            {
                return new DialogPath { Path = Path.ToList() };
            }

            /// <summary>
            /// One tab-indented line per step, in order.
            /// </summary>
            public string Print()
            {
                return Path.Aggregate(new StringBuilder(),
                        (builder, record) => builder.AppendLine($"\t{record}"))
                    .ToString();
            }
        }

        /// <summary>
        /// Enumerates paths from the root by breadth-first expansion and logs them; it adds nothing
        /// to errors. A path ends when a step reaches a null target, and is dropped as
        /// non-terminating when every next step is already in it.
        /// </summary>
        private static void CheckDialogPaths(InterviewDef def, List<string> errors)
        {
            // Definitions become runtime nodes keyed by ID; ToDictionary throws on the duplicate
            // IDs that ValidateInterviewDef reports.
            Dictionary<string, InterviewNode> nodes = def.Nodes.ToDictionary(n => n.ID, InterviewNode.FromDef);
            Stack<InterviewChoice> choices = new Stack<InterviewChoice>();

            InterviewNode root = nodes[def.RootNodeId];

            Queue<DialogPath> queue = new Queue<DialogPath>();


            List<DialogPath> terminalPaths = new List<DialogPath>();
            // The root is passed as its own previous node, so a GoBack choice on the root leads
            // back to the root; each root choice starts a separate one-step path.
            foreach (var edgeRecord in PathRecord.GetEdgeRecords(root, root, root, nodes))
            {
                DialogPath path = new DialogPath();
                path.AddStep(edgeRecord);
                queue.Enqueue(path);
            }


            while (queue.Any())
            {
                var path = queue.Dequeue();

                var nextEdges = PathRecord.GetEdgeRecords(path.CurrentNode, root, path.PreviousNode, nodes);
                // Cycle guard: if every outgoing step is already in the path, following any of
                // them repeats it, so the path is logged and abandoned. A node with no choices
                // lands here too, because All is true for an empty list.
                if (nextEdges.All(e => path.Contains(e)))
                {
                    Log.Error("non-terminating path detected\r\n" + path.Print());
                    continue;
                }
                else if (nextEdges.Count == 1)
                {
                    // A single next step extends this path in place without copying.
                    path.AddStep(nextEdges[0]);
                    if (nextEdges[0].To != null)
                    {
                        queue.Enqueue(path);
                    }
                    else
                    {
                        path.Terminates = true;
                        terminalPaths.Add(path);
                    }
                }
                else
                {
                    foreach (var edge in nextEdges)
                    {
                        // Several next steps fork the path: each copy gets one step and is either
                        // queued again or, on a null target, kept as a finished path.
                        DialogPath fork = path.Copy();
                        fork.AddStep(edge);
                        if (edge.To != null)
                        {
                            queue.Enqueue(fork);
                        }
                        else
                        {
                            path.Terminates = true;
                            terminalPaths.Add(fork);
                        }
                    }
                }
            }

            // All finished paths go into one Info log entry.
            StringBuilder output = new StringBuilder("Paths detected: \r\n");
            foreach (var terminalPath in terminalPaths)
            {
                output.AppendLine(terminalPath.Print());
            }

            Log.Info(output.ToString());
        }

        /// <summary>
        /// Returns an empty InterviewDef when the queue has no interview; otherwise copies the
        /// interview row and maps each node row.
        /// </summary>
        internal static InterviewDef GetInterviewDef(int queueId)
        {
            InterviewDef def = new InterviewDef();

            using (QMLyncDataContext context = DataExtensions.GetContext())
            {
                Interview dbInterview = context.Interviews.SingleOrDefault(i => i.QueueID == queueId);
                if (dbInterview == null)
                    return def;

                def.DbInterviewId = dbInterview.InterviewID;
                def.Description = dbInterview.Description;
                def.RootNodeId = dbInterview.RootNode;
                def.TimeoutAction = (InterviewTimeoutAction)dbInterview.TimeoutAction;
                def.TimeoutSeconds = dbInterview.TimeoutSeconds;
                // ToList loads the rows before Select, so FromDB runs on the loaded objects rather
                // than inside the database query.
                List<InterviewNodeDef> nodes =
                    context.InterviewNodes.Where(n => n.InterviewID == dbInterview.InterviewID)
                        .ToList()
                        .Select(InterviewNodeDef.FromDB)
                        .ToList();

                def.Nodes = nodes;
            }

            // Sorting works on the mapped definitions after the context is disposed; the early
            // return for a missing interview skips it.
            def.SortNodesBreadthFirst();
            return def;
        }

        /// <summary>
        /// Merges def into the queue's interview by matching node IDs to stored node Names: matches
        /// are updated, new IDs inserted and unmatched rows deleted, all on one context. Problems
        /// are added to errors instead of thrown, and nothing is committed unless errors stays
        /// empty.
        /// </summary>
        private static void SaveInterview(int queueId, InterviewDef def,
            out List<string> errors)
        {
            errors = new List<string>();
            try
            {
                using (QMLyncDataContext context = DataExtensions.GetContext())
                {
                    Interview interview = context.Interviews.SingleOrDefault(i => i.QueueID == queueId);
                    // Stays empty for a new interview, so every def node then falls into addNodes.
                    List<DataLayer.Data.InterviewNode> dbNodes = new List<DataLayer.Data.InterviewNode>();

                    if (interview == null)
                    {
                        interview = new Interview { QueueID = queueId };
                        context.Interviews.InsertOnSubmit(interview);
                    }
                    else
                    {
                        dbNodes = context.InterviewNodes.Where(n => n.InterviewID == interview.InterviewID)
                            .ToList();
                    }

                    interview.Description = def.Description;
                    interview.RootNode = def.RootNodeId;
                    interview.TimeoutAction = (int)def.TimeoutAction;
                    interview.TimeoutSeconds = def.TimeoutSeconds;
                    // Negative timeouts are stored as 0; -5 becomes 0.
                    if (interview.TimeoutSeconds < 0)
                    {
                        interview.TimeoutSeconds = 0;
                    }

                    // find all interview nodes to add or modify
                    List<InterviewNodeDef> addOrModifyNodes =
                        def.Nodes.Where(n => dbNodes.Any(dn => dn.Name == n.ID)).ToList();
                    
                    // Stored nodes A and B with def nodes B and C: B is updated, C added and A
                    // deleted.
                    List<InterviewNodeDef> addNodes =
                        def.Nodes.Where(n => dbNodes.All(dn => dn.Name != n.ID)).ToList();


                    List<DataLayer.Data.InterviewNode> removeNodes =
                        dbNodes.Where(dn => def.Nodes.All(n => dn.Name != n.ID))
                            .ToList();

                    // remove the matched nodes from dbnodes list, remainder should be removed
                    context.InterviewNodes.DeleteAllOnSubmit(removeNodes);

                    // add in the new nodes
                    foreach (InterviewNodeDef nodeDef in addNodes)
                    {
                        // Setting Interview links the row to its parent, including a parent
                        // inserted above and not yet saved.
                        DataLayer.Data.InterviewNode node = new DataLayer.Data.InterviewNode()
                        {
                            Interview = interview,
                            Name = nodeDef.ID,
                            ChoiceStyle = (int)nodeDef.ChoiceStyle
                        };
                        AdaptiveCardParseResult card;
                        try
                        {
                            // A parse exception here skips just this node after recording an
                            // error, and that error then blocks the commit.
                            card = AdaptiveCard.FromJson(nodeDef.CardJson);
                        }
                        catch (AdaptiveSerializationException e)
                        {
                            Log.Error("Exception in " + e.TargetSite.Name, e);
                            errors.Add("Dialog " + nodeDef.ID + ": Error parsing AdaptiveCard definition: " +
                                       e.Message);
                            continue;
                        }

                        // With warnings the card body is left unset; the warnings become errors,
                        // so the node is not committed in that state.
                        if (card.Warnings.Count > 0)
                        {
                            foreach (AdaptiveWarning warning in card.Warnings)
                            {
                                errors.Add($"Dialog {nodeDef.ID}: {warning.Code}: {warning.Message}");
                            }
                        }
                        else
                        {
                            // Only the card's Body elements are stored; actions from the card JSON
                            // are not kept.
                            node.CardBody =
                                JsonConvert.SerializeObject(card.Card.Body,
                                    Formatting.Indented);
                        }

                        // Choices are stored as one JSON text value.
                        node.Choices = JsonConvert.SerializeObject(nodeDef.Choices);
                        node.SubmitLabel = nodeDef.SubmitLabel;

                        context.InterviewNodes.InsertOnSubmit(node);
                    }

                    // update existing nodes
                    foreach (InterviewNodeDef nodeDef in addOrModifyNodes)
                    {
                        // Single expects exactly one stored row with this name and throws if two
                        // share it.
                        DataLayer.Data.InterviewNode node =
                            dbNodes.Single(n => n.Name == nodeDef.ID);
                        node.ChoiceStyle = (int)nodeDef.ChoiceStyle;
                        // Unlike the insert loop, a parse exception here is not caught locally and
                        // reaches the outer handler, which records it as a save failure.
                        AdaptiveCardParseResult card = AdaptiveCard.FromJson(nodeDef.CardJson);

                        if (card.Warnings.Count > 0)
                        {
                            foreach (AdaptiveWarning warning in card.Warnings)
                            {
                                errors.Add($"Dialog {nodeDef.ID}: {warning.Code}: {warning.Message}");
                            }
                        }
                        else
                        {
                            node.CardBody =
                                JsonConvert.SerializeObject(card.Card.Body,
                                    Formatting.Indented);
                        }

                        node.SubmitLabel = nodeDef.SubmitLabel;
                        node.Choices = JsonConvert.SerializeObject(nodeDef.Choices);
                    }

                    // Pending inserts, updates and deletes are sent only when no node produced an
                    // error; otherwise they are dropped with the context.
                    if (!errors.Any())
                    {
                        Log.Info("Saving interview for queue " + queueId);
                        context.SubmitChanges();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the queries, card parsing or SubmitChanges is logged and
                // turned into one error entry, so callers only check the list.
                Log.Error("Exception in " + e.TargetSite.Name, e);
                errors.Add("Interview: Unable to save to database: " + e.Message);
            }
        }

        #endregion

        /// <summary>
        /// Runs once before the type is first used and builds the shared renderer; only the
        /// monospace family is set, and the default font style keeps library defaults.
        /// </summary>
        static InterviewModule()
        {
            AdaptiveCardRenderer = new AdaptiveCardRenderer()
            {
                HostConfig = new AdaptiveHostConfig()
                {
                    FontTypes = new FontTypesConfig
                    {
                        Default = new FontStyleConfig(),
                        Monospace = new FontStyleConfig() { FontFamily = "monospace" }
                    }
                }
            };
        }
    }
}
