// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using System;
using System.Collections.Concurrent;
using RazorEngine.Compilation;
using RazorEngine.Configuration;

namespace RazorEngine.Templating
{
    /// <summary>Compiles each template once per key and model type and runs it.</summary>
    public class RazorEngineService : IRazorEngineService
    {
        private readonly ITemplateServiceConfiguration _config;
        private readonly ConcurrentDictionary<Tuple<string, Type>, Tuple<string, Type>> _cache = new ConcurrentDictionary<Tuple<string, Type>, Tuple<string, Type>>();

        internal RazorEngineService(ITemplateServiceConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public static IRazorEngineService Create(ITemplateServiceConfiguration config) => new RazorEngineService(config);

        public string RunCompile(string templateSource, string key, Type modelType = null, object model = null, DynamicViewBag viewBag = null)
        {
            var entry = _cache.GetOrAdd(Tuple.Create(key ?? templateSource, modelType), k => Tuple.Create(templateSource, CompilerService.Compile(templateSource, modelType)));
            if (entry.Item1 != templateSource)
            {
                throw new InvalidOperationException($"The same key was already used for another template: {key}");
            }
            return TemplateBase.Run(entry.Item2, model, viewBag, _config.EncodedStringFactory);
        }

        public string RunCompile(string name, Type modelType = null, object model = null, DynamicViewBag viewBag = null)
        {
            if (IsTemplateCached(name, modelType))
            {
                return Run(name, modelType, model, viewBag);
            }
            var manager = _config.TemplateManager ?? throw new InvalidOperationException("No template manager is configured to resolve " + name);
            return RunCompile(manager.Resolve(name), name, modelType, model, viewBag);
        }

        public string Run(string key, Type modelType = null, object model = null, DynamicViewBag viewBag = null)
        {
            if (!_cache.TryGetValue(Tuple.Create(key, modelType), out var entry))
            {
                throw new InvalidOperationException($"No template was compiled with the key {key}");
            }
            return TemplateBase.Run(entry.Item2, model, viewBag, _config.EncodedStringFactory);
        }

        public bool IsTemplateCached(string key, Type modelType) => _cache.ContainsKey(Tuple.Create(key, modelType));

        public void Dispose()
        {
            _cache.Clear();
        }
    }
}
