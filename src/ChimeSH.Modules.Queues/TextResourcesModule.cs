/*
 * Serves the HTTP endpoints for a queue's text resources, the variable and key lists, live
 * previews of templates, and session tags. Every route needs OWIN authentication, and most
 * handlers also check the caller's role on the queue in the URL before they read or write through
 * the QueueData singleton. Text-resource writes store the new set first, then post a
 * QueueSettingsChanged event, then push an IPC update. Previews compile the submitted text as a
 * Razor template and then render the result as an adaptive card, a hero card or line-broken HTML.
 */
using Chime.Enums;
using Chime.FusionCharts;
using Chime.Interviews;
using Chime.IPC;
using Chime.Reports;
using Chime.Settings;
using DataLayer;
using DataLayer.DTOs;
using Nancy;
using Nancy.IO;
using Nancy.ModelBinding;
using Nancy.Security;
using NodaTime;
using NodaTime.Text;
using QueueBot;
using QueueBot.Interfaces;
using System;
using System.Linq;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using DataLayer.Data;
using DataLayer.DTOs.Queue;
using DataLayer.Eventing;
using System.ComponentModel;
using RazorEngine.Templating;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using AdaptiveCards;
using AdaptiveCards.Rendering.Html;
using ChimeSH.Model.Queues;
using QueueBot.SessionStateMachine.States;
using System.Reflection;
using Newtonsoft.Json;
using Microsoft.Bot.Schema;
using Chime.Utils;
using TextResourceValue = DataLayer.DTOs.Queue.TextResourceValue;

namespace ChimeSH.Modules.Queues
{
    /// <summary>
    /// Nancy module whose constructor maps routes to the private handlers below; the handlers
    /// return through the TryCatchJson/TryCatchJson2/TryCatchView wrappers.
    /// </summary>
    public class TextResourcesModule : NancyModule
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public TextResourcesModule()
        {
            // Applies to every route registered below, including those that make no role check of
            // their own.
            this.RequiresMSOwinAuthentication();
            // Get the system variables for the system
            Get["/Queues/GetSystemVariables"] = GetSystemVariables;
            // PreviewText, CreateSessionTag and GetBaseTextResources are each reachable under two
            // paths, here and in the /TextResources or /Queue/{id} group below.
            Get["/Queues/GetSeekerDataKeys"] = GetSeekerDataKeys;
            Get["/Queues/GetBaseTextResources"] = GetBaseTextResources;
            Post["/Queues/PreviewText"] = PreviewText;
            Post["/Queues/CreateSessionTag"] = CreateSessionTag;
            Get["/Queues/SystemVariablesHelp"] = SystemVariablesHelp;

            Get["/TextResources"] = GetBaseTextResources;
            Get["/Queue/{id}/TextResources/{resourceid}"] = GetBaseTextResource;
            Post["/TextResources/preview"] = PreviewText;
            Get["/Queue/{id}/textresources"] = GetQueueTextResources;
            Post["/Queue/{id}/textresource"] = SetTextResources;
            Get["/Queue/{id}/textresource/export"] = ExportTextResource;
            // Only this route constrains id to an integer; the other handlers convert the matched
            // id themselves with a cast or an int assignment.
            Post["/Queue/{id:int}/textresource/upload"] = UploadTextResource;

            Get["/Queue/{id}/tags"] = AllSessionTags;
            Post["/Queue/{id}/tag"] = CreateSessionTag;
            Delete["/Queue/{id}/tag/{tagID}"] = DeleteSessionTag;

        }

        /// <summary>
        /// Row type shared by both listings: ChimeVariables fills Variable, Description and
        /// Category, while SeekerDataKeys puts the constant's value in Variable, the field name in
        /// Description and leaves Category null.
        /// </summary>
        public class ChimeVariable
        {
            [JsonProperty("variable")]
            public string Variable { get; set; }
            [JsonProperty("description")]
            public string Description { get; set; }
            [JsonProperty("category")]
            public string Category { get; set; }
        }

        /// <summary>
        /// Replaces a queue's text resources with the JSON in the first uploaded file and needs
        /// ReadWrite on the queue. The queue id always comes from the URL, so a file exported from
        /// queue 7 and uploaded to queue 9 is stored for queue 9.
        /// </summary>
        private Object UploadTextResource(dynamic parameters)
        {
            int queueId = parameters.id;
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.ReadWrite, o => {

                var file = Request.Files.FirstOrDefault();
                // Any further uploaded files are ignored.
                if (file == null) return this.FailureResponse("No file provided!");

                using (StreamReader sr = new StreamReader(file.Value))
                {
                    var resourceDetails = JsonConvert.DeserializeObject<DataLayer.DTOs.TextResourceDetails>(sr.ReadToEnd());

                    // Only the values of the Resources dictionary are kept; the file's keys, id,
                    // name and language are dropped, and each value's Type enum is stored as its
                    // integer.
                    List<QueueTextResourceValue> resources = resourceDetails.Resources.Values.Select(v => new QueueTextResourceValue()
                    {
                        ContentType = v.ContentType,
                        ResourceType = (int)v.Type,
                        Text = v.Text,
                        QueueId = queueId,
                    }).ToList();

                    var resource = new QueueTextResource(queueId, resources);

                    // Same store, event, IPC sequence as SetTextResources, so listeners are told
                    // only after the new set is saved.
                    QueueData.Instance.SetTextResourceForQueue(queueId, resource);
                    EventQueue.Instance.PostEvent(new QueueSettingsChanged(queueId));
                    IpcPipes.Instance.UpdateTextResources(queueId);
                    return this.SuccessResponse();
                }
            }));
        }

        /// <summary>
        /// Sends the queue's text resources as a downloadable JSON file named from the queue id and
        /// name, e.g. queue 7 named Sales gives "7-Sales.json".
        /// </summary>
        private Object ExportTextResource(dynamic parameters)
        {
            int queueId = parameters.id;
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.ReadWrite, o =>
            {
                var details = ExportTextResource(queueId);
                return NancyUtils.JsonFileResponse($"{details.id}-{details.name}.json", details);
            }));
        }
        /// <summary>
        /// Builds the export document shared by the route above: the id, name and language come
        /// from the basic queue settings, the resources from the queue's text resource, and the
        /// description is composed from the name.
        /// </summary>
        internal static DataLayer.DTOs.TextResourceDetails ExportTextResource(int queueId)
        {
                var textResource = QueueData.Instance.GetQueueTextResource(queueId);
                var basicQueue = QueueData.Instance.GetBasicQueueSettings(queueId);
                var resourceDetails = new DataLayer.DTOs.TextResourceDetails();
                resourceDetails.id = queueId;
                resourceDetails.name = basicQueue.name;
                resourceDetails.description = "Text resources for the " + resourceDetails.name + " queue";
                resourceDetails.language = basicQueue.language;
                resourceDetails.Resources = textResource.Resources;
                return resourceDetails;
        }

        /// <summary>
        /// Returns the queue's text resources with DisplayText filled in on each value, so the
        /// editor can show rendered output next to the raw text; needs ReadWrite on the queue.
        /// </summary>
        private Object GetQueueTextResources(dynamic parameters)
        {
            int queueId = parameters.id;
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson(queueId, MaxRolePermissions.ReadWrite, o =>
            {
                var resource = QueueData.Instance.GetQueueTextResource(queueId);
                var queue = EngineData.Instance.GetQueueDefinition(queueId);
                // Falls back to "Submit" when the queue has no SubmitButtonText resource; the card
                // builders below use this as their button label.
                string submitString = "Submit";
                TextResourceValue buttonText;
                if (resource.TextResources.TryGetValue(TextResourceTypes.SubmitButtonText, out buttonText))
                {
                    submitString = buttonText.Text;
                }

                foreach (var textResource in resource.TextResources)
                {
                    if (textResource.Key == TextResourceTypes.GraduateQueueJavascriptFunction && textResource.Value.IsBlank == true) // blank default gives the developer a hint about what it does
                    {
                        textResource.Value.Text = "@{\nvar deflect = false;\n}\n@deflect";
                    }

                    // The routing-tag prompt is shown as the adaptive-card menu built from the
                    // queue definition's routing tags, with the RoutingTagHeaderMentionRequest
                    // text as header (empty if absent).
                    if (textResource.Key == TextResourceTypes.RoutingTagPromptTeamsMCS)
                    {
                        string headerText = string.Empty;
                        TextResourceValue header;
                        if (resource.TextResources.TryGetValue(TextResourceTypes.RoutingTagHeaderMentionRequest, out header))
                        {
                            headerText = header.Text;
                        }
                        string cardJson = RoutingTagMenuSessionState.BuildMenuCard(textResource.Value.Text, headerText, submitString, queue.RoutingTags).ToJson();
                        textResource.Value.DisplayText = MessageUtilities.RenderDisplayText(new TextResourceValue() { ContentType = AdaptiveCard.ContentType, Text = cardJson });
                    }
                    else if (textResource.Key == TextResourceTypes.BotName)
                    {
                        // Same pattern for the bot name: the card lists queue.Bots, and the
                        // BotChoiceString text serves as header when present.
                        string headerText = string.Empty;
                        TextResourceValue header;
                        if (resource.TextResources.TryGetValue(TextResourceTypes.BotChoiceString, out header))
                        {
                            headerText = header.Text;
                        }
                        string cardJson = BotState.BuildBotChoiceCard(textResource.Value, headerText, submitString, queue.Bots).ToJson();
                        textResource.Value.DisplayText = MessageUtilities.RenderDisplayText(new TextResourceValue() { ContentType = AdaptiveCard.ContentType, Text = cardJson });
                    }
                    else
                    {
                        // Every other resource renders from its own content type and text.
                        textResource.Value.DisplayText = MessageUtilities.RenderDisplayText(textResource.Value);
                    }

                    // Runs after each branch, so the @model.serverfqdn placeholder is replaced
                    // with the web server's FQDN in cards and plain text alike.
                    textResource.Value.DisplayText = textResource.Value.DisplayText.Replace("@model.serverfqdn", ChimeSettings.WebServer.GetFQDN());

                }
                return NancyUtils.JsonResponse(resource);
            }));
        }

        private object GetSystemVariables(object parameters)
        {
            return this.TryCatchJson(parameters, _ =>
            {
                return NancyUtils.JsonResponse(ChimeVariables());
            });
        }

        /// <summary>
        /// Lists the public instance properties of ISystemVariables and IAlertSystemVariables,
        /// leaves out the one named "Custom", and sorts by description. Each property must carry
        /// both the Description and Category attributes from QueueBot.Interfaces, since the
        /// attribute results are dereferenced directly.
        /// </summary>
        public static ChimeVariable[] ChimeVariables()
        {
            return typeof(ISystemVariables).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Union(typeof(IAlertSystemVariables).GetProperties(BindingFlags.Instance | BindingFlags.Public))
                .Select(p =>
                    new ChimeVariable()
                    {
                        Variable = p.Name,
                        Description = p.GetCustomAttribute<QueueBot.Interfaces.DescriptionAttribute>().Description,
                        Category = p.GetCustomAttribute<QueueBot.Interfaces.CategoryAttribute>().Category
                    }).Where(v => v.Variable != "Custom").OrderBy(p => p.Description).ToArray();
        }

        private object GetSeekerDataKeys(object parameters)
        {
            return this.TryCatchJson(parameters, _ =>
            {
                return NancyUtils.JsonResponse(SeekerDataKeys());
            });
        }

        /// <summary>
        /// Collects public const string fields of SeekerDataProps, including those inherited from
        /// base classes through FlattenHierarchy; IsLiteral &amp;&amp; !IsInitOnly keeps constants
        /// and excludes static readonly fields. Sorted by the constant's value.
        /// </summary>
        public static ChimeVariable[] SeekerDataKeys()
        {
            return typeof(SeekerDataProps).GetFields(BindingFlags.Static | BindingFlags.Public | System.Reflection.BindingFlags.FlattenHierarchy)
                .Where(fi => fi.IsLiteral && !fi.IsInitOnly && fi.FieldType == typeof(string))
                .Select(p => new ChimeVariable() { Variable = ((string)p.GetRawConstantValue()), Description = p.Name })
            .OrderBy(p => p.Variable).ToArray();
        }

        /// <summary>
        /// Returns only the ids and names of the base text resources; no queue role is checked.
        /// </summary>
        private object GetBaseTextResources(object parameters)
        {
            return this.TryCatchJson(parameters, _ =>
            {
                return NancyUtils.JsonResponse(QueueData.Instance.GetBaseTextResourceIDNames());
            });
        }

        /// <summary>
        /// Requires the Chime role on the queue in the URL, but the base resource is looked up by
        /// resourceid alone; each value's DisplayText is rendered before returning.
        /// </summary>
        private object GetBaseTextResource(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson((int)parameters.id, MaxRolePermissions.Chime, o =>
            {
                var resource = QueueData.Instance.GetBaseTextResource(parameters.resourceid);
                foreach (var res in resource.Resources)
                {
                    res.Value.DisplayText = MessageUtilities.RenderDisplayText(res.Value);
                }
                return NancyUtils.JsonResponse(resource);
            }));
        }



        /// <summary>
        /// Puts the error text in a red div ahead of the submitted template source, then turns
        /// every newline in both into &lt;br/&gt; so compiler errors joined with "\r\n" show one
        /// per line.
        /// </summary>
        public Response MakeParseErrorResponse(string errors, PreviewTextModel model)
        {
            return NancyUtils.JsonResponse(("<div style=\"color:red\">" + errors + "</div>" + model.textResource).Replace("\n", "<br/>"));
        }

        /// <summary>
        /// Previews a template. The check uses the user's highest role across all queues (ReadWrite
        /// or above), not a role on one queue. Empty input returns an empty string without
        /// compiling.
        /// </summary>
        private object PreviewText(object parameters)
        {
            return this.TryCatchJson(parameters,
                this.BindModel<PreviewTextModel>((model, o) =>
                {
                    if (ChimeRoleProvider.GetMaximumRoleForUser(NancyUtils.GetUsername(this.Context)) < MaxRolePermissions.ReadWrite)
                        return this.NotAuthorizedJson();
                    if (string.IsNullOrEmpty(model.textResource)) return NancyUtils.JsonResponse(string.Empty);
                    string rslt = model.textResource;
                    // Identical text gives the same key within the process, so a repeated preview
                    // can reuse the template already compiled under that key.
                    string cacheKey = model.textResource.GetHashCode().ToString();
                    bool tryOnceMorePlease = false;
                    // The first InvalidOperationException triggers one retry under a fresh GUID
                    // key, so a failure tied to the hash-based key is not reported straight away;
                    // a second one is logged and returned as a parse error.
                    while (true)
                    {
                        try
                        {
                            // Compiled with no declared model type and run with a
                            // DummySystemVariable instance as the model.
                            rslt = RazorEngine.Engine.Razor.RunCompile(model.textResource, cacheKey, null, new DummySystemVariable());
                        }
                        catch (InvalidOperationException ioe)
                        {
                            if (tryOnceMorePlease == false)
                            {
                                tryOnceMorePlease = true;
                                cacheKey = Guid.NewGuid().ToString();
                                continue;
                            }
                            Log.Error("Exception in " + ioe.TargetSite.Name, ioe);
                            return MakeParseErrorResponse(ioe.Message, model);
                        }
                        catch (RazorEngine.Templating.TemplateCompilationException tce)
                        {
                            // Compilation failures are logged as warnings, and all compiler error
                            // texts are joined into one message for the response.
                            Log.Warn("Exception in " + tce.TargetSite.Name, tce);
                            var errors = tce.CompilerErrors.Aggregate(string.Empty, (s, error) => s + error.ErrorText + "\r\n");
                            return MakeParseErrorResponse(errors, model);
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Exception in " + ex.TargetSite?.Name, ex);
                            return MakeParseErrorResponse(ex.Message, model);
                        }
                        // Reached only after a successful compile, ending the retry loop.
                        break;
                    }
                    // A type of 1 or the adaptive-card content type sends the Razor output through
                    // the adaptive-card parser and HTML renderer.
                    if (model.type == 1 || model.ContentType == AdaptiveCard.ContentType)
                    {
                        try
                        {
                            var renderer = new AdaptiveCardRenderer();
                            var card = AdaptiveCard.FromJson(rslt);
                            // Parser warnings count as failure; each becomes a "Code - Message"
                            // line in the error response.
                            if (card.Warnings.Any()) return MakeParseErrorResponse(card.Warnings.Aggregate(string.Empty, (s, warning) => s + string.Format("{0} - {1}\r\n", warning.Code, warning.Message)), model);
                            // If the card has a container with id chime_agent_msg or
                            // chime_seeker_msg, a sample text block is added to it so the preview
                            // shows where messages appear; only the first match is used, and an
                            // element that is not an AdaptiveContainer is left unchanged.
                            var customcontainerElement = card.Card.FindFirstElement(e => e.Id == "chime_agent_msg");
                            if (customcontainerElement != null)
                            {
                                var containerItems = customcontainerElement as AdaptiveContainer;

                                if (containerItems != null)
                                    containerItems.Items.Add(new AdaptiveTextBlock("Sample agent message"));
                            }

                            customcontainerElement = card.Card.FindFirstElement(e => e.Id == "chime_seeker_msg");
                            if (customcontainerElement != null)
                            {
                                var containerItems = customcontainerElement as AdaptiveContainer;
                                if (containerItems != null)
                                    containerItems.Items.Add(new AdaptiveTextBlock("Sample guest message"));
                            }
                            rslt = renderer.RenderCard(card.Card).Html.ToString();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error parsing adaptive card for preview\r\n" + rslt);
                            Log.Error("Exception in " + ex.TargetSite?.Name, ex);
                            return MakeParseErrorResponse(ex.Message, model);
                        }
                    }
                    else if (model.ContentType == HeroCard.ContentType)
                    {
                        try
                        {
                            // Hero cards are converted to adaptive-card JSON and rendered the same
                            // way, without the warnings check above.
                            var heroCard = JsonConvert.DeserializeObject<HeroCard>(rslt);
                            string cardJson = MessageUtilities.ConvertHeroCardToAdaptiveCardJson(heroCard);
                            var card = AdaptiveCard.FromJson(cardJson);
                            rslt = new AdaptiveCardRenderer().RenderCard(card.Card).Html.ToString();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Exception in " + ex.TargetSite.Name, ex);
                            return MakeParseErrorResponse(ex.Message, model);
                        }
                    }
                    else
                    {
                        // Plain text only gets its newlines turned into <br/>.
                        rslt = rslt.Replace("\n", "<br/>");
                    }
                    return NancyUtils.JsonResponse(rslt);
                }));
        }
        /// <summary>
        /// Binds the request body to a QueueTextResource and saves it for the URL's queue, which
        /// needs the Chime role, then posts the same event and IPC update as the upload route.
        /// </summary>
        private object SetTextResources(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson((int)parameters.id, MaxRolePermissions.Chime, o =>
            {
                var resource = this.Bind<QueueTextResource>();
                QueueData.Instance.SetTextResourceForQueue(parameters.id, resource);
                int queueId = parameters.id;
                EventQueue.Instance.PostEvent(new QueueSettingsChanged(queueId));
                IpcPipes.Instance.UpdateTextResources(queueId);
                return this.SuccessResponse();
            }));
        }

        /// <summary>
        /// Lists the queue's session tags with no role check beyond module authentication.
        /// </summary>
        private object AllSessionTags(dynamic parameters)
        {
            return this.TryCatchJson2((object)parameters, _ => NancyUtils.JsonResponse(QueueData.Instance.GetAllSessionTagsForQueue(parameters.id)));
        }

        /// <summary>
        /// The queue id comes from the bound body, not the URL, so on /Queue/{id}/tag the path id
        /// plays no part. Admins, or users who are RW managers of that queue, may create the tag.
        /// </summary>
        private object CreateSessionTag(object parameters)
        {
            return this.TryCatchJson(parameters, this.BindModel<CreateSessionTagModel>((model, o) =>
            {
                string user = NancyUtils.GetUsername(this.Context);
                if (!ChimeRoleProvider.IsUserAdmin(user) && !ChimeRoleProvider.IsUserRWManagerForQueue(user, model.QueueId))
                    return this.NotAuthorizedJson();
                return NancyUtils.JsonResponse(QueueData.Instance.CreateSessionTagForQueue(model.QueueId, model.Tag));
            }
            ));
        }

        private object DeleteSessionTag(dynamic parameters)
        {
            // Needs the Chime role on the queue; the tag is removed by the queue id and tag id
            // from the URL.
            return this.TryCatchJson2((object)parameters, this.MinRoleInQueueJson((int)parameters.id, MaxRolePermissions.Chime, o =>
            {
                QueueData.Instance.DeleteSessionTagForQueue(parameters.id, parameters.tagID);
                return this.SuccessResponse();
            }));
        }

        private object SystemVariablesHelp(object parameters)
        {
            // Returns the system-variables help partial view rather than JSON.
            return this.TryCatchView(parameters, p => this.View["Views/Queues/settingsModalPartials/SystemVariablesHelp"]);
        }

    }

}
