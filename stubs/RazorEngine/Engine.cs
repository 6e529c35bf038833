// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using RazorEngine.Configuration;
using RazorEngine.Templating;

namespace RazorEngine
{
    public static class Engine
    {
        private static IRazorEngineService _razor;

        public static IRazorEngineService Razor
        {
            get => _razor ?? (_razor = RazorEngineService.Create(new TemplateServiceConfiguration()));
            set => _razor = value;
        }
    }
}
