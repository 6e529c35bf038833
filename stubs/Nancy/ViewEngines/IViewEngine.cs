// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Nancy.ViewEngines
{
    /// <summary>Renders view files with the given extensions; the engines are found among the loaded classes.</summary>
    public interface IViewEngine
    {
        IEnumerable<string> Extensions { get; }

        Response RenderView(string path, object model, NancyContext context);
    }
}
