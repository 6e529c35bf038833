/*
 * Builds a new client on each call from the given key and endpoint, sends the text as a
 * one-document batch and returns that document's score. It throws when the service reports no
 * score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.CognitiveServices.Language.TextAnalytics;
using Microsoft.Azure.CognitiveServices.Language.TextAnalytics.Models;

namespace DataLayer.TextAnalytics
{
    /// <summary>
    /// Scores the sentiment of a text (0 negative to 1 positive) with the Text Analytics service at the given endpoint.
    /// </summary>
    public class TextAnalyticsService
    {
        public async Task<double> GetSentiment(string subscriptionKey, string endpoint, string text, string languageCode)
        {
            var client = new TextAnalyticsClient(new ApiKeyServiceClientCredentials(subscriptionKey)) { Endpoint = endpoint };
            var input = new MultiLanguageBatchInput
            {
                Documents = new List<MultiLanguageInput>
                {
                    new MultiLanguageInput { Id = "1", Language = languageCode?.Split('-')[0], Text = text }
                }
            };
            var result = await client.SentimentAsync(multiLanguageBatchInput: input);
            var score = result.Documents?.FirstOrDefault()?.Score;
            if (score == null)
            {
                // The message carries the first error the service returned, if any.
                throw new InvalidOperationException("Text analytics returned no sentiment: " + result.Errors?.FirstOrDefault()?.Message);
            }

            return score.Value;
        }
    }
}
