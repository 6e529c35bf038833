// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using RazorEngine.Templating;
using RazorEngine.Text;

namespace RazorEngine.Configuration
{
    public interface ITemplateServiceConfiguration
    {
        IEncodedStringFactory EncodedStringFactory { get; }
        ITemplateManager TemplateManager { get; }
    }
}
