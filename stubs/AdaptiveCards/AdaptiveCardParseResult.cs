// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace AdaptiveCards;

public class AdaptiveCardParseResult
{
    public AdaptiveCard Card { get; set; }

    public List<AdaptiveWarning> Warnings { get; } = new List<AdaptiveWarning>();
}
