namespace Chime.Enums
{
    /// <summary>
    /// How a queue shows its suggestions, stored as an int in Queue.SuggestionsViewMode.
    /// The code names no mode.
    /// </summary>
    public enum SuggestionViewMode
    {
    }
}
