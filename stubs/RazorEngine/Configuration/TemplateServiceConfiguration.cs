// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using RazorEngine.Templating;
using RazorEngine.Text;

namespace RazorEngine.Configuration
{
    public class TemplateServiceConfiguration : ITemplateServiceConfiguration
    {
        public IEncodedStringFactory EncodedStringFactory { get; set; } = new HtmlEncodedStringFactory();
        public Language Language { get; set; } = Language.CSharp;
        public ITemplateManager TemplateManager { get; set; }
    }
}
