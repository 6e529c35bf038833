// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
namespace AdaptiveCards;

/// <summary>A schema type Chime does not model; its properties are kept in AdditionalProperties.</summary>
public class AdaptiveUnknownAction : AdaptiveAction
{
    public override string Type { get; set; }
}
