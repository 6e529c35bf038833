// Stand-in for Nancy.ViewEngines.Razor 1.x (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Nancy.Bootstrapper;
using RazorEngine.Configuration;
using RazorEngine.Templating;

namespace Nancy.ViewEngines.Razor
{
    /// <summary>
    /// Renders .cshtml views with the RazorEngine stand-in (Model, ViewBag, Raw; values HTML-encoded), importing the
    /// namespaces the IRazorConfiguration classes name (those that exist) and, if they ask, the model's namespace.
    /// </summary>
    public class RazorViewEngine : IViewEngine
    {
        private static readonly IRazorEngineService Razor = RazorEngineService.Create(new TemplateServiceConfiguration());

        private static readonly Lazy<IRazorConfiguration[]> Configurations = new Lazy<IRazorConfiguration[]>(() =>
        {
            var configurations = AppDomainAssemblyTypeScanner.TypesOf<IRazorConfiguration>().Select(t => (IRazorConfiguration)Activator.CreateInstance(t)).ToArray();
            foreach (var name in configurations.SelectMany(c => c.GetAssemblyNames()))
            {
                try
                {
                    Assembly.Load(name);
                }
                catch (IOException)
                {
                }
            }
            return configurations;
        });

        private static readonly Lazy<HashSet<string>> Namespaces = new Lazy<HashSet<string>>(() => new HashSet<string>(
            AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a =>
            {
                try
                {
                    return a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    return e.Types.Where(t => t != null).ToArray();
                }
            }).Select(t => t.Namespace).Where(n => n != null).Distinct()
            .SelectMany(n => n.Split('.').Select((part, i) => string.Join(".", n.Split('.').Take(i + 1))))));

        public IEnumerable<string> Extensions => new[] { "cshtml" };

        public Response RenderView(string path, object model, NancyContext context)
        {
            var modelType = model?.GetType();
            var namespaces = Configurations.Value.SelectMany(c => c.GetDefaultNamespaces())
                .Concat(Configurations.Value.Any(c => c.AutoIncludeModelNamespace) && modelType?.Namespace != null ? new[] { modelType.Namespace } : new string[0])
                .Where(Namespaces.Value.Contains).Distinct();
            // This stub deletes every @inherits line, so a view's declared base class is dropped,
            // unlike Nancy's Razor engine, which compiles the view against that base class.
            var source = string.Concat(namespaces.Select(n => "@using " + n + "\n"))
                + Regex.Replace(File.ReadAllText(path), @"^[ \t]*@inherits\s[^\r\n]*", string.Empty, RegexOptions.Multiline);
            var viewBag = new DynamicViewBag();
            foreach (var name in context.ViewBag)
            {
                viewBag.AddValue(name, ((DynamicDictionaryValue)context.ViewBag[name]).Value);
            }
            return Razor.RunCompile(source, path + "@" + File.GetLastWriteTimeUtc(path).Ticks, modelType, model, viewBag);
        }
    }
}
