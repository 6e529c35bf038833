namespace Chime.Enums
{
    /// <summary>
    /// The type of a suggestion, stored as an int in Suggestion.SuggestionType.
    /// The code names no type.
    /// </summary>
    public enum SuggestionType
    {
    }
}
