// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.IO;
using System.Linq;
using Nancy.Bootstrapper;

namespace Nancy.ViewEngines
{
    /// <summary>Finds a view under the root path (as named, or under Views/) for one of the view engines and renders it.</summary>
    public static class ViewFactory
    {
        private static readonly Lazy<IViewEngine[]> Engines = new Lazy<IViewEngine[]>(() => AppDomainAssemblyTypeScanner.TypesOf<IViewEngine>().Select(t => (IViewEngine)Activator.CreateInstance(t)).ToArray());

        public static Response RenderView(string viewName, object model, NancyContext context)
        {
            var candidates = (from location in new[] { viewName, "Views/" + viewName }
                              from engine in Engines.Value
                              from extension in engine.Extensions
                              select new { engine, path = location + "." + extension }).ToList();
            var found = candidates.Select(c => new { c.engine, path = RootPath.Find(c.path) }).FirstOrDefault(c => c.path != null);
            if (found == null)
            {
                throw new FileNotFoundException($"View '{viewName}' was not found: looked for {string.Join(", ", candidates.Select(c => c.path).DefaultIfEmpty("(no view engine)"))} under {RootPath.Root}", viewName);
            }
            return found.engine.RenderView(found.path, model, context);
        }
    }
}
