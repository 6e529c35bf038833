// Stand-in for the Microsoft.Azure.CognitiveServices.Language.TextAnalytics package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Microsoft.Azure.CognitiveServices.Language.TextAnalytics.Models
{
    public class MultiLanguageBatchInput
    {
        public IList<MultiLanguageInput> Documents { get; set; }
    }
}
