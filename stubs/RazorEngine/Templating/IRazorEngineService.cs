// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using System;

namespace RazorEngine.Templating
{
    public interface IRazorEngineService : IDisposable
    {
        string RunCompile(string templateSource, string key, Type modelType = null, object model = null, DynamicViewBag viewBag = null);
        string RunCompile(string name, Type modelType = null, object model = null, DynamicViewBag viewBag = null);
        string Run(string key, Type modelType = null, object model = null, DynamicViewBag viewBag = null);
        bool IsTemplateCached(string key, Type modelType);
    }
}
