// Stand-in for the AdaptiveCards.Rendering.Html package (not served here): only the members Chime calls.
namespace AdaptiveCards.Rendering;

public class FontStyleConfig
{
    public string FontFamily { get; set; }
}
