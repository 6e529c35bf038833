// Stand-in for the Microsoft.Azure.CognitiveServices.Language.TextAnalytics package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Microsoft.Azure.CognitiveServices.Language.TextAnalytics.Models
{
    public class SentimentBatchResult
    {
        public IList<SentimentBatchResultItem> Documents { get; set; }
        public IList<ErrorRecord> Errors { get; set; }
    }
}
