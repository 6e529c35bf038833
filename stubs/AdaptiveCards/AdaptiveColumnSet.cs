// Stand-in for the AdaptiveCards package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace AdaptiveCards;

public class AdaptiveColumnSet : AdaptiveElement
{
    public override string Type { get; set; } = "ColumnSet";

    public List<AdaptiveColumn> Columns { get; set; } = new List<AdaptiveColumn>();

    public AdaptiveAction SelectAction { get; set; }
}
