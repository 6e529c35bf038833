/*
 * Suggestion data access with archiving, testable through in-memory data.
 */
namespace DataLayer
{
    public interface ISuggestionData : ITestableData
    {
        void ArchiveSuggestion(int suggestionId);
    }
}
