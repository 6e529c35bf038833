/*
 * Turns a stored interview step into an Adaptive Card. A node is built either from a database row
 * (FromDB) or from a definition (FromDef), and holds body elements, choices and a choice style.
 * MakeCard adds a choice input and submit or URL actions to a copy of the body. It then runs the
 * card's JSON through a Razor template engine with the system variables and parses the result
 * back. Every submit action carries the picked choice as a 1-based string, which GetChoice and
 * GetCommand turn back into an entry of Choices. The Razor engine is shared by all nodes and runs
 * in a separate sandboxed AppDomain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AdaptiveCards;
using Chime.Interviews.Data;
using Chime.Settings;
using DataLayer.Data;
using log4net;
using Newtonsoft.Json;
using QueueBot.Base;
using QueueBot.Interfaces;
using RazorEngine;
using RazorEngine.Configuration;
using RazorEngine.Text;
using RazorEngine.Templating;
using Language = RazorEngine.Language;

namespace Chime.Interviews.Runtime
{
    [System.Diagnostics.DebuggerDisplay("{ID}")]
    public class InterviewNode
    {
        /// <summary>
        /// Log is set in the static constructor before the engine is created, because
        /// SandboxCreator writes to it whenever the engine calls it.
        /// </summary>
        private static readonly log4net.ILog Log;
        /// <summary>
        /// The one template engine for every node; templates are compiled under each node's
        /// CacheKey.
        /// </summary>
        private static readonly IRazorEngineService _razorEngine;

        static InterviewNode()
        {
            Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            _razorEngine = IsolatedRazorEngineService.Create(new ConfigCreator(), SandboxCreator);

            Log.Info($"static InterviewNode(): Created IsolatedRazorEngineService");
        }

        /// <summary>
        /// The engine hands this creator over to the sandbox AppDomain, and an object passed across
        /// AppDomains by value must be serializable.
        /// </summary>
        [Serializable]
        public class ConfigCreator : IsolatedRazorEngineService.IConfigCreator
        {
            public ITemplateServiceConfiguration CreateConfiguration()
            {
                // RawStringFactory leaves template output unencoded, so quotes in the card's JSON
                // and in substituted values are not HTML-escaped.
                return new TemplateServiceConfiguration()
                {
                    EncodedStringFactory = new RawStringFactory(),
                    Language = Language.CSharp
                };
            }
        }

        /// <summary>
        /// The domain gets the standard permission set for the Internet zone. The RazorEngine and
        /// System.Web.Razor assemblies are named by strong name as fully trusted, so the engine
        /// itself runs with full trust while the template code does not. ApplicationBase matches
        /// this domain's, so the sandbox can load the program's assemblies.
        /// </summary>
        public static AppDomain SandboxCreator()
        {
            var evidence = new System.Security.Policy.Evidence();
            evidence.AddHostEvidence(new System.Security.Policy.Zone(System.Security.SecurityZone.Internet));
            var sandbox = System.Security.SecurityManager.GetStandardSandbox(evidence);
            var hostEvidence = typeof(RazorEngineService).Assembly.Evidence.GetHostEvidence<System.Security.Policy.StrongName>();
            var rzHostEvidence = typeof(System.Web.Razor.RazorTemplateEngine).Assembly.Evidence.GetHostEvidence<System.Security.Policy.StrongName>();
            var domainSetup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase
            };
            var domain = AppDomain.CreateDomain(
                "Sandbox",
                null,
                domainSetup,
                sandbox,
                hostEvidence,
                rzHostEvidence);

            Log.Debug("InterviewNode.SandboxCreator(): Created IsolatedRazorEngineService AppDomain");

            return domain;
        }


        #region Properties

        public List<AdaptiveElement> Body { get; set; } = new List<AdaptiveElement>();
        public List<InterviewChoice> Choices { get; set; } = new List<InterviewChoice>();
        public string SubmitLabel { get; set; } = "Submit";
        public string ID { get; set; }

        public InterviewChoiceStyle ChoiceStyle { get; set; }

        /// <summary>
        /// True exactly when MakeCard adds neither a choice input nor any action: one choice, no
        /// input in the body, and a style other than Buttons. The card then has nothing to submit.
        /// </summary>
        public bool ContinueAutomatically => Choices.Count == 1 && !Body.Any(_ => _.ContainsAdaptiveInput()) &&
            ChoiceStyle != InterviewChoiceStyle.Buttons;

        /// <summary>
        /// Set only by FromDB; nodes made by FromDef or the constructor keep null.
        /// </summary>
        private string CacheKey { get; set; }

        #endregion

        public InterviewNode(string id)
        {
            ID = id;
        }

        /// <summary>
        /// Body.ToList() copies the list, so adding the choice set below does not grow the node's
        /// own Body across calls.
        /// </summary>
        public AdaptiveCard MakeCard(ISystemVariables systemVariables)
        {
            AdaptiveCard card = new AdaptiveCard(ChimeSettings.Engine.AdaptiveCardVersion);
            card.Id = ID;
            card.Body = Body.ToList();

            int? defaultChoiceIndex = null;

            // With more than one choice in Dropdown or Combobox style, choices are listed as "1 )
            // title", "2 ) title" and so on, each valued by its 1-based index. Only the first
            // choice marked IsDefault is preselected. For example, with three choices where the
            // second is default, the set's value is "2".
            if (Choices.Count > 1 && (ChoiceStyle == InterviewChoiceStyle.Dropdown || ChoiceStyle == InterviewChoiceStyle.Combobox))
            {
                var choices = new List<AdaptiveChoice>();

                int index = 1;

                foreach (var c in Choices)
                {
                    var choice = new AdaptiveChoice
                    {
                        Title = $"{index} ) {c.Title}",
                        Value = index.ToString()
                    };

                    if (defaultChoiceIndex == null && c.IsDefault)
                    {
                        defaultChoiceIndex = index;
                    }

                    choices.Add(choice);

                    index++;
                }

                var choiceSet = new AdaptiveChoiceSetInput
                {
                    Id = "Choice",
                    Choices = choices
                };

                if (ChoiceStyle == InterviewChoiceStyle.Combobox)
                {
                    choiceSet.Style = AdaptiveChoiceInputStyle.Compact;
                }
                else
                {
                    choiceSet.Style = AdaptiveChoiceInputStyle.Expanded;
                }

                if(defaultChoiceIndex != null)
                {
                    choiceSet.Value = defaultChoiceIndex.ToString();
                }
                card.Body.Add(choiceSet);
            }

            // Actions are added when there are several choices, an input in the body, or Buttons
            // style. Otherwise the card has no action (see ContinueAutomatically).
            if ((Choices.Count > 1) || Body.Any(_ => _.ContainsAdaptiveInput()) || ChoiceStyle == InterviewChoiceStyle.Buttons)
            {
                if (ChoiceStyle != InterviewChoiceStyle.Buttons)
                {
                    if (Choices.Count == 1) // no combobox in the body. Submit value to directly
                    {
                        card.Actions.Add(new AdaptiveSubmitAction
                        {
                            Title = SubmitLabel,
                            DataJson = "{\"Choice\":\"1\"}"
                        });
                    }
                    else
                    {
                        // Reached with several choices, or with no choices and an input in the
                        // body. Submit data carries the default choice's index when one exists.
                        var submitAction = new AdaptiveSubmitAction
                        {
                            Title = SubmitLabel,
                        };

                        if(defaultChoiceIndex != null)
                        {
                            submitAction.DataJson = "{\"Choice\":\"" + defaultChoiceIndex.ToString() + "\"}";
                        }

                        card.Actions = new List<AdaptiveAction> { submitAction };
                    }
                }
                else
                {
                    // Buttons style gives one action per choice. A command beginning with the
                    // OpenUrl command opens the text after its last space as a URL; new Uri
                    // throws, outside the try below, when that text is not an absolute URI.
                    card.Actions = new List<AdaptiveAction>();
                    for (int index = 0; index < Choices.Count; index++)
                    {
                        InterviewChoice choice = Choices[index];
                        if (choice.Command.StartsWith(InterviewChoice.Commands.OpenUrl))
                        {
                            card.Actions.Add(new AdaptiveOpenUrlAction
                            {
                                Title = choice.Title,
                                Url = new Uri(choice.Command.Split(' ').LastOrDefault() ?? "about:blank")
                            });
                        }
                        else
                        {
                            // The interpolation yields, for the third choice (index 2),
                            // {"Choice":"3"}, matching the 1-based numbering GetChoice expects.
                            card.Actions.Add(new AdaptiveSubmitAction
                            {
                                Title = choice.Title,
                                DataJson = $@"{{""Choice"":""{index + 1}""}}"
                            });
                        }

                    }


                }

            }


            // The card's own JSON is the Razor template, with the system variables as model. If
            // compiling, running or re-parsing fails, the error is logged and the card from before
            // templating is returned with its template text unsubstituted.
            try
            {
                string cardJson = card.ToJson();

                cardJson = _razorEngine.RunCompile(cardJson, CacheKey, null, new JsonSafeVariables(systemVariables));

                card = AdaptiveCard.FromJson(cardJson).Card;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }

            return card;
        }

        /// <summary>
        /// Choice is the 1-based string from a card's submit data. For example, "2" returns
        /// Choices[1], while "0", a number past the count, or non-numeric text returns null.
        /// </summary>
        public InterviewChoice GetChoice(string choice)
        {
            if (int.TryParse(choice, out int idx))
            {
                idx--;
                if (idx >= 0 && idx < Choices.Count)
                {
                    return Choices[idx];
                }
            }

            return null;
        }


        /// <summary>
        /// Same 1-based mapping as GetChoice, but returns the choice's command, or an empty string
        /// when the value matches no choice.
        /// </summary>
        public string GetCommand(string choice)
        {

            if (int.TryParse(choice, out int idx))
            {
                idx--;
                if (idx >= 0 && idx < Choices.Count)
                {
                    return Choices[idx].Command;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Folds the row's fields into one hash with multipliers 17 and 23. A change to any of
        /// these fields normally gives a new key, so an edited node compiles a new template instead
        /// of running one cached under its old content.
        /// </summary>
        private static string GetCacheKey(DataLayer.Data.InterviewNode dbNode)
        {
            int hash = 17;
            hash = hash * 23 + dbNode.InterviewID.GetHashCode();
            hash = hash * 23 + dbNode.InterviewNodeID.GetHashCode();
            hash = hash * 23 + dbNode.Name.GetHashCode();
            hash = hash * 23 + dbNode.CardBody.GetHashCode();
            hash = hash * 23 + dbNode.Choices.GetHashCode();
            hash = hash * 23 + dbNode.ChoiceStyle.GetHashCode();
            return hash.ToString();
        }

        public static InterviewNode FromDB(DataLayer.Data.InterviewNode dbNode)
        {
            InterviewNode node = new InterviewNode(dbNode.Name);
            node.CacheKey = GetCacheKey(dbNode);
            node.ChoiceStyle = (InterviewChoiceStyle)dbNode.ChoiceStyle;

            // CardBody holds only the body's JSON array, so it is wrapped in a minimal card
            // document with the configured version for the Adaptive Cards parser to accept it.
            var parseResult = AdaptiveCard.FromJson(@"{""type"": ""AdaptiveCard"",""body"": " + dbNode.CardBody + @",""version"": """ +
                                             ChimeSettings.Engine.AdaptiveCardVersion + @"""}");

            AdaptiveCard card = parseResult.Card;

            node.Body = card.Body.ToList();
            // A null label in the row falls back to "Submit".
            node.SubmitLabel = dbNode.SubmitLabel ?? "Submit";

            // The Choices column holds a JSON list of choice definitions.
            var choicesDef = JsonConvert.DeserializeObject<List<InterviewChoiceDef>>(dbNode.Choices);

            node.Choices = choicesDef.Select(InterviewChoice.FromDef).ToList();
            return node;
        }

        /// <summary>
        /// Unlike FromDB, CardJson here is a whole card, SubmitLabel is copied even when null, and
        /// no CacheKey is set.
        /// </summary>
        public static InterviewNode FromDef(InterviewNodeDef def)
        {
            return new InterviewNode(def.ID)
            {
                Body = AdaptiveCard.FromJson(def.CardJson).Card.Body.ToList(),
                ChoiceStyle = def.ChoiceStyle,
                Choices = def.Choices.Select(InterviewChoice.FromDef).ToList(),
                SubmitLabel = def.SubmitLabel
            };
        }

    }
}
