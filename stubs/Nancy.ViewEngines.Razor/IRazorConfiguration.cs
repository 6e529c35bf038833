// Stand-in for Nancy.ViewEngines.Razor 1.x (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Nancy.ViewEngines.Razor
{
    /// <summary>Found among the loaded classes: assemblies and namespaces the views may use without naming them.</summary>
    public interface IRazorConfiguration
    {
        IEnumerable<string> GetAssemblyNames();

        IEnumerable<string> GetDefaultNamespaces();

        bool AutoIncludeModelNamespace { get; }
    }
}
