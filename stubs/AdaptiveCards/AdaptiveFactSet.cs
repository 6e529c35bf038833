// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace AdaptiveCards;

public class AdaptiveFactSet : AdaptiveElement
{
    public override string Type { get; set; } = "FactSet";

    public List<AdaptiveFact> Facts { get; set; } = new List<AdaptiveFact>();
}
