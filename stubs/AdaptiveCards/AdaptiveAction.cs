// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
namespace AdaptiveCards;

public abstract class AdaptiveAction : AdaptiveTypedElement
{
    public string Title { get; set; }
}
