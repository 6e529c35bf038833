// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
namespace RazorEngine.Templating
{
    public interface ITemplateManager
    {
        /// <summary>Returns the source of the template with the given name.</summary>
        string Resolve(string name);
    }
}
