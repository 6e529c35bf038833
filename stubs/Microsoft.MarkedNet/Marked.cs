// Stand-in for the Microsoft.MarkedNet package (not served here): only the members Chime calls.
using Markdig;

namespace Microsoft.MarkedNet
{
    /// <summary>
    /// Markdown to HTML.
    /// </summary>
    public class Marked
    {
        private readonly MarkdownPipeline _pipeline;

        public Marked(Options options = null)
        {
            var builder = new MarkdownPipelineBuilder().UseAutoLinks();
            if (options?.Sanitize == true)
            {
                builder.DisableHtml();
            }
            _pipeline = builder.Build();
        }

        public string Parse(string markdown)
        {
            return Markdown.ToHtml(markdown ?? string.Empty, _pipeline);
        }
    }
}
