// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RazorEngine.Templating
{
    /// <summary>Finds a template by name (with or without .cshtml) in the given folders (relative ones under the program's folder).</summary>
    public class ResolvePathTemplateManager : ITemplateManager
    {
        private readonly List<string> _roots;

        public ResolvePathTemplateManager(IEnumerable<string> layoutRoots)
        {
            _roots = layoutRoots.Select(root => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, root)).ToList();
        }

        public string Resolve(string name)
        {
            var path = _roots.SelectMany(root => new[] { Path.Combine(root, name), Path.Combine(root, name + ".cshtml") }).FirstOrDefault(File.Exists);
            return File.ReadAllText(path ?? throw new FileNotFoundException($"Template {name} not found in {string.Join(", ", _roots)}", name));
        }
    }
}
