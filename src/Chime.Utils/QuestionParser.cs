using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net;

namespace Chime.Utils
{
    /// <summary>
    /// Splits guests' questions into keywords for the "most common question keywords" report.
    /// </summary>
    public static class QuestionParser
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Regex WordPattern = new Regex(@"[\p{L}\p{N}][\p{L}\p{N}'_-]*", RegexOptions.Compiled);

        private static HashSet<string> _excludeWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads the words to leave out of the keywords, one or more per line, from a file (Content/excludelist.txt).
        /// </summary>
        public static void InitExcludeWords(string path)
        {
            try
            {
                var words = File.ReadAllLines(path)
                    .SelectMany(line => line.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    .Select(w => w.Trim());
                _excludeWords = new HashSet<string>(words, StringComparer.OrdinalIgnoreCase);
                Log.Debug($"Loaded {_excludeWords.Count} excluded question keywords from {path}");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                Log.Warn($"Unable to read the question keyword exclude list {path} ({ex.Message})");
            }
        }

        /// <summary>
        /// Counts in how many questions each keyword occurs; most frequent first.
        /// </summary>
        public static List<KeyValuePair<string, int>> CountKeywords(IEnumerable<string> questions)
        {
            var counts = new Dictionary<string, int>();
            foreach (var question in questions ?? Enumerable.Empty<string>())
            {
                foreach (var keyword in GetKeywords(question).Distinct())
                {
                    counts.TryGetValue(keyword, out var count);
                    counts[keyword] = count + 1;
                }
            }

            return counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Whether the question contains the keyword (as a whole word, ignoring case).
        /// </summary>
        public static bool ContainsKeyword(string question, string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return false;
            }

            var wanted = keyword.Trim().ToLowerInvariant();
            return WordPattern.Matches(question ?? string.Empty).Cast<Match>().Any(m => m.Value.ToLowerInvariant() == wanted);
        }

        private static IEnumerable<string> GetKeywords(string question)
        {
            return WordPattern.Matches(question ?? string.Empty).Cast<Match>()
                .Select(m => m.Value.ToLowerInvariant())
                .Where(w => w.Length > 2 && !w.All(char.IsDigit) && !_excludeWords.Contains(w));
        }
    }
}
