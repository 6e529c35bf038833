// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
namespace AdaptiveCards;

public class AdaptiveTextInput : AdaptiveInput
{
    public override string Type { get; set; } = "Input.Text";
}
