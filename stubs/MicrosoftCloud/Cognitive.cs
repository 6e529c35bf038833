// Stand-in for Microsoft's cloud: the Cognitive Services Chime calls. Text Analytics sentiment (scored from a small
// list of positive and negative words), the Translator's issueToken, and QnA Maker's generateAnswer over the
// knowledge bases in directory.json (answers ranked by the words they share with the question). Keys are checked
// against directory.json's textAnalyticsKey, translatorKey and each knowledge base's endpointKey.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MicrosoftCloud
{
    public static class Cognitive
    {
        private static readonly HashSet<string> Positive = new HashSet<string>
        {
            "good", "great", "excellent", "thanks", "thank", "helpful", "happy", "love", "perfect", "nice", "solved",
            "fixed", "works", "awesome", "glad", "pleased", "fast", "easy", "wonderful", "appreciate",
        };

        private static readonly HashSet<string> Negative = new HashSet<string>
        {
            "bad", "terrible", "awful", "broken", "slow", "angry", "hate", "useless", "problem", "error", "fail",
            "failed", "fails", "wrong", "unhappy", "worse", "worst", "annoying", "poor", "disappointed",
        };

        /// <summary>Words too common to count as shared between a question and a knowledge base's questions.</summary>
        private static readonly HashSet<string> Common = new HashSet<string>
        {
            "a", "an", "and", "are", "can", "do", "does", "for", "how", "i", "in", "is", "it", "me", "my", "of", "on", "or",
            "the", "to", "what", "when", "where", "why", "with", "you", "your",
        };

        private const string AccessDenied = "Access denied due to invalid subscription key or wrong API endpoint. Make sure to provide a valid key for an active subscription and use a correct regional API endpoint for your resource.";

        public static void Map(WebApplication app, CloudDirectory directory)
        {
            var textAnalyticsKey = directory.Section<string>("textAnalyticsKey");
            var translatorKey = directory.Section<string>("translatorKey");
            var knowledgeBases = directory.Section<List<KnowledgeBase>>("knowledgeBases") ?? new List<KnowledgeBase>();

            app.MapPost("/text/analytics/v2.1/sentiment", (HttpRequest request, JsonObject body) =>
            {
                if (request.Headers["Ocp-Apim-Subscription-Key"] != textAnalyticsKey)
                {
                    return Results.Json(new { error = new { code = "401", message = AccessDenied } }, statusCode: 401);
                }

                var documents = body["documents"].AsArray().Select(d => new { id = (string)d["id"], score = Sentiment((string)d["text"]) });
                return Results.Json(new { documents, errors = new object[0] });
            });

            app.MapPost("/sts/v1.0/issueToken", (HttpRequest request) =>
            {
                if (request.Headers["Ocp-Apim-Subscription-Key"] != translatorKey)
                {
                    return Results.Json(new { error = new { code = 401, message = AccessDenied } }, statusCode: 401);
                }

                var claims = new Dictionary<string, object> { ["scope"] = "https://api.microsofttranslator.com/" };
                return Results.Text(Tokens.Issue("urn:ms.cognitiveservices", "urn:ms.microsoftTranslator", claims, TimeSpan.FromMinutes(10)), "application/jwt");
            });

            app.MapPost("/qnamaker/knowledgebases/{id}/generateAnswer", (string id, HttpRequest request, JsonObject body) =>
            {
                var knowledgeBase = knowledgeBases.FirstOrDefault(kb => kb.Id == id);
                if (knowledgeBase == null)
                {
                    return Results.Json(new { error = new { code = "NotFound", message = "Knowledge base " + id + " not found." } }, statusCode: 404);
                }

                if (request.Headers.Authorization != "EndpointKey " + knowledgeBase.EndpointKey)
                {
                    return Results.Json(new { error = new { code = "Unauthorized", message = AccessDenied } }, statusCode: 401);
                }

                var question = Words((string)body["question"]);
                var top = (int?)body["top"] ?? 1;
                var answers = knowledgeBase.QnaPairs
                    .Select(pair => new { questions = pair.Questions, answer = pair.Answer, score = pair.Questions.Max(q => Shared(question, Words(q))), id = pair.Id, source = pair.Source, metadata = new object[0] })
                    .Where(a => a.score > 0).OrderByDescending(a => a.score).Take(top).ToList();
                if (answers.Count == 0)
                {
                    answers.Add(new { questions = new List<string>(), answer = "No good match found in KB.", score = 0.0, id = -1, source = (string)null, metadata = new object[0] });
                }

                return Results.Json(new { answers });
            });
        }

        /// <summary>0 (negative) to 1 (positive): the share of positive among the text's listed words, 0.5 when it has none.</summary>
        private static double Sentiment(string text)
        {
            var words = Words(text);
            double positive = words.Count(Positive.Contains), negative = words.Count(Negative.Contains);
            // Microsoft's service scores with a trained model. Here each word count is smoothed by
            // one: "thanks, it works" has 2 positive words and gives 3/4, a single positive word
            // gives 2/3 rather than 1, and one positive plus one negative word gives 0.5.
            return (positive + 1) / (positive + negative + 2);
        }

        /// <summary>The words two texts share as a share of all their words, common words left out (0 to 100).</summary>
        private static double Shared(HashSet<string> a, HashSet<string> b)
        {
            var all = a.Union(b).Except(Common).Count();
            return all == 0 ? 0 : Math.Round(100.0 * a.Intersect(b).Except(Common).Count() / all, 2);
        }

        private static HashSet<string> Words(string text) =>
            Regex.Matches((text ?? string.Empty).ToLowerInvariant(), @"\w+").Select(m => m.Value).ToHashSet();

        private class KnowledgeBase
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public string EndpointKey { get; set; }

            public List<QnaPair> QnaPairs { get; set; }
        }

        private class QnaPair
        {
            public int Id { get; set; }

            public List<string> Questions { get; set; }

            public string Answer { get; set; }

            public string Source { get; set; }
        }
    }
}
