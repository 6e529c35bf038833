// Stand-in for the Microsoft.Azure.CognitiveServices.Language.TextAnalytics package (not served here): only the members Chime calls.
namespace Microsoft.Azure.CognitiveServices.Language.TextAnalytics.Models
{
    public class MultiLanguageInput
    {
        public string Language { get; set; }
        public string Id { get; set; }
        public string Text { get; set; }
    }
}
