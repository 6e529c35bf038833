// Stand-in for the Microsoft.Azure.CognitiveServices.Language.TextAnalytics package (not served here): only the members Chime calls.
namespace Microsoft.Azure.CognitiveServices.Language.TextAnalytics.Models
{
    public class ErrorRecord
    {
        public string Id { get; set; }
        public string Message { get; set; }
    }
}
