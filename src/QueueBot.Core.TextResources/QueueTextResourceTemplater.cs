using System;
using System.Diagnostics;
using System.Reflection;
using System.Security;
using Chime.Enums;
using DataLayer.DTOs.Queue;
using QueueBot.Base;
using log4net;
using QueueBot.Interfaces;
using RazorEngine.Compilation;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using AdaptiveCards;
using System.Linq;
using DataLayer;
using System.Web.Razor;
using System.Security.Permissions;
using System.Security.Policy;

namespace QueueBot.Core.TextResources
{
    public class QueueTextResourceTemplater : IQueueTextResourceTemplater, IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly QueueTextResource _resources;
        private readonly IRazorEngineService _razorEngine;

        /// <summary>
        /// Disposing the isolated service also tears down its sandbox domain. Failures are logged
        /// and never rethrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Log.Info($"Dispose(): Disposing QueueTextResourceTemplater");
                _razorEngine?.Dispose();
                Log.Info($"Dispose(): RazorEngine unloaded");
                GC.Collect();
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}: {ex.Message}", ex);
            }
        }

        public QueueTextResourceTemplater(QueueTextResource resources)
        {
            _resources = resources ?? throw new ArgumentNullException( nameof(resources));

            _razorEngine = RazorEngine.Templating.IsolatedRazorEngineService.Create(new ConfigCreator(), SandboxCreator);

            Log.Info($"{nameof(QueueTextResourceTemplater)}() Queue {resources.QueueId}: Created IsolatedRazorEngineService");
        }

        public static AppDomain SandboxCreator()
        {
            // Need to create an AppDomain capable of running ASP.NET MVC RazorEngine
            // See: http://stackoverflow.com/questions/1229257/security-and-appdomain-creation-failure
            // and: http://stackoverflow.com/questions/202301/how-do-i-create-and-use-a-custom-asp-net-mvc-partialview-independently-of-a-cont
            var zone = new Zone( SecurityZone.Internet );
            var evidence = new Evidence();
            evidence.AddHostEvidence(zone);
            // Templates run with the standard sandbox permission set for the Internet zone.
            var permissions = SecurityManager.GetStandardSandbox(evidence);

            // These two assemblies are listed as fully trusted in the sandbox, so the engine and
            // parser can compile while template code keeps the restricted set.
            var strongName1 = typeof(RazorEngineService).Assembly.Evidence.GetHostEvidence<StrongName>();
            var strongName2 = typeof(RazorTemplateEngine).Assembly.Evidence.GetHostEvidence<StrongName>();


            var setup = new AppDomainSetup()
            {
                ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase
            };

            var domain = AppDomain.CreateDomain(
                "Sandbox",
                null,
                setup,
                permissions,
                strongName1,
                strongName2);

            Log.Info($"{nameof(QueueTextResourceTemplater)}.{nameof(SandboxCreator)}(): Created {nameof(IsolatedRazorEngineService)} AppDomain");

            return domain;
        }

        /// <summary>
        /// Ad-hoc SysTextVariableReplace texts all share one type, so they are keyed by text hash.
        /// Every other type is keyed by its name, so the first text compiled for a type is the one
        /// reused for that type. Two texts with equal hashes share one entry.
        /// </summary>
        private static string GetCacheKey(TextResourceValue textResource)
            => textResource.Type == TextResourceTypes.SysTextVariableReplace ? textResource.Text.GetHashCode().ToString() : textResource.Type.ToString();

        private TextResourceValue ReplaceTextResource(TextResourceValue textResource, ISystemVariables sysTextVariables)
        {
            // NOTE: Bandaid to make Autoagent work
            if (textResource.ContentType != "text/plain")
            {
                sysTextVariables = new JsonSafeVariables(sysTextVariables);
            }

            try
            {
                string singleLineText;

                // Lookup and compile use both the key and the model type, so one key can hold one
                // template per model type.
                var cacheKey = GetCacheKey(textResource);
                if (_razorEngine.IsTemplateCached(cacheKey, sysTextVariables.GetType()))
                {
                    singleLineText = _razorEngine.Run(cacheKey, sysTextVariables.GetType(), sysTextVariables);
                }
                else
                {
                    Log.Debug($"Compiling Razor Template: {cacheKey}");
                    singleLineText = _razorEngine.RunCompile(textResource.Text, cacheKey, sysTextVariables.GetType(), sysTextVariables);
                }

                return textResource.WithText(singleLineText);
            }
            catch (SecurityException e)
            {
                Log.Error($"SecurityException generating text resource {textResource.Type.ToString()}\r\n=============================================================================\r\n{textResource.Text}=============================================================================\r\n", e);
                // Any failure returns the input resource unchanged, so callers receive the
                // unrendered template text rather than an exception.
                return textResource;
            }
            catch (Exception e)
            {
                Log.Error($"Exception generating text resource {textResource.Type.ToString()}", e);
                return textResource;
            }
        }

        private TextResourceValue ReplaceTextResource(TextResourceValue textResource, object sysTextVariables)
        {
            // Only this overload rejects a null model; the ISystemVariables path calls GetType on
            // it and would throw inside the try, returning the raw text.
            if (sysTextVariables == null) throw new ArgumentNullException(nameof(sysTextVariables));

            try
            {
                string singleLineText;

                var cacheKey = GetCacheKey(textResource);
                // A null model type compiles a dynamic template. The object is wrapped so it can
                // be handed to the isolated domain as that dynamic model.
                var dynamicVariables = RazorDynamicObject.Create(sysTextVariables, false);
                if (_razorEngine.IsTemplateCached(cacheKey, null))
                {
                    singleLineText = _razorEngine.Run(cacheKey, null, dynamicVariables);
                }
                else
                {
                    Log.Debug($"Compiling Razor Template: {cacheKey}");
                    singleLineText = _razorEngine.RunCompile(textResource.Text, cacheKey, null, dynamicVariables);
                }

                return textResource.WithText(singleLineText);
            }
            catch (SecurityException e)
            {
                Log.Error($"SecurityException generating text resource {textResource.Type.ToString()}\r\n=============================================================================\r\n{textResource.Text}=============================================================================\r\n", e);
                return textResource;
            }
            catch (Exception e)
            {
                Log.Error($"Exception generating text resource {textResource.Type.ToString()}", e);
                Log.Error(new StackTrace());
                return textResource;
            }
        }
        public TextResourceValue GenerateTextResource(TextResourceTypes type, ISystemVariables sysTextVariables)
        {
            // An unknown type yields empty plain text rather than an error.
            if (!_resources.TextResources.TryGetValue(type, out var textResource))
                return TextResourceValue.PlainText(type, string.Empty);

            return ReplaceTextResource(textResource, sysTextVariables);
        }

        public TextResourceValue GenerateTextResource(TextResourceTypes type, object sysTextVariables)
        {
            if (!_resources.TextResources.TryGetValue(type, out var textResource))
                return TextResourceValue.PlainText(type, string.Empty);

            return ReplaceTextResource(textResource, sysTextVariables);
        }

        public string SysTextVariableReplacement(string text, ISystemVariables sysTextVariables)
        {
            var textResource = TextResourceValue.PlainText(TextResourceTypes.SysTextVariableReplace, text);
            return ReplaceTextResource(textResource, sysTextVariables).Text;
        }

        public bool HasTextResource(TextResourceTypes type)
        {
            if (!_resources.TextResources.TryGetValue(type, out var textResource))
                return false;

            // A type that is present but has empty text counts as missing.
            return !string.IsNullOrEmpty(textResource.Text);
        }

        public bool ExpectsResponse(TextResourceTypes type, ISystemVariables vars)
        {
            try
            {
                var value = GenerateTextResource(type, vars);

                // normal message
                if (value.ContentType == "text/plain" || value.ContentType == "application/vnd.microsoft.card.hero")
                    return false;

                // adaptive cards logic
                AdaptiveCardParseResult result = AdaptiveCards.AdaptiveCard.FromJson(value.Text);

                if (result.Warnings.Any())
                    Log.Warn(result.Warnings.Aggregate("AdaptiveCard parse warnings checking for inputs:\r\n", (s, warning) => $"{s}{warning.Code}: {warning.Message}\r\n"));

                if (result.Card.FindFirstElement(element => element is AdaptiveCards.AdaptiveInput) != null)
                    return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }

            return false;
        }

        public bool HasRequiredInputs(TextResourceTypes type, ISystemVariables vars)
        {
            try
            {
                var textResource = GenerateTextResource(type, vars);

                // normal message
                if (textResource.ContentType == "text/plain" || textResource.ContentType == "application/vnd.microsoft.card.hero")
                    return false;

                // adaptive cards logic
                AdaptiveCardParseResult result = AdaptiveCards.AdaptiveCard.FromJson(textResource.Text);

                if (result.Warnings.Any())
                    Log.Warn(result.Warnings.Aggregate("AdaptiveCard parse warnings checking for required inputs:\r\n", (s, warning) => $"{s}{warning.Code}: {warning.Message}\r\n"));

                // only interested in required inputs
                if (result.Card.FindFirstElement(element => element is AdaptiveCards.AdaptiveInput input && input.IsRequired) != null)
                    return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }

            return false;
        }

        /// <summary>
        /// Must be serializable because the isolated service builds its configuration inside the
        /// sandbox domain.
        /// </summary>
        [Serializable]
        public class ConfigCreator : IsolatedRazorEngineService.IConfigCreator
        {
            public ITemplateServiceConfiguration CreateConfiguration()
            {
               return new TemplateServiceConfiguration
               {
                   EncodedStringFactory = new RazorEngine.Text.RawStringFactory(),
                   Language = RazorEngine.Language.CSharp
               };
            }
        }
    }
}
