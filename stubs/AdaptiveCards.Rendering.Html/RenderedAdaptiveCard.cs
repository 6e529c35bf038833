// Stand-in for the AdaptiveCards.Rendering.Html package (not served here): only the members Chime calls.
namespace AdaptiveCards.Rendering.Html;

public class RenderedAdaptiveCard
{
    public RenderedAdaptiveCard(HtmlTag html)
    {
        Html = html;
    }

    public HtmlTag Html { get; }
}
