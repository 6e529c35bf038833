// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using System;

namespace AdaptiveCards;

public class AdaptiveOpenUrlAction : AdaptiveAction
{
    public override string Type { get; set; } = "Action.OpenUrl";

    public Uri Url { get; set; }
}
