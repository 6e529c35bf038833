// Stand-in for the AdaptiveCards.Rendering.Html package (not served here): only the members Chime calls.
namespace AdaptiveCards.Rendering;

public class FontTypesConfig
{
    public FontStyleConfig Default { get; set; } = new FontStyleConfig();

    public FontStyleConfig Monospace { get; set; } = new FontStyleConfig { FontFamily = "monospace" };
}
