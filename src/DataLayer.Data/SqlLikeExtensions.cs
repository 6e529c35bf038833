using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Data
{
    /// <summary>
    /// Patterns for SqlMethods.Like with '`' as the escape character.
    /// </summary>
    public static class SqlLikeExtensions
    {
        public const char EscapeCharacter = '`';

        /// <summary>
        /// One "contains" pattern per non-empty keyword, with the LIKE wildcards in the keyword escaped.
        /// </summary>
        public static List<string> GenerateLikes(this IEnumerable<string> keywords)
        {
            // Blank keywords are skipped and the rest trimmed.
            return keywords.Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => "%" + string.Concat(k.Trim().Select(Escape)) + "%")
                .ToList();
        }

        private static string Escape(char c)
        {
            // '[' opens a character set in SQL Server LIKE, so it is escaped too. Example: 50%_off
            // becomes %50`%`_off%.
            return c == EscapeCharacter || c == '%' || c == '_' || c == '[' ? EscapeCharacter.ToString() + c : c.ToString();
        }
    }
}
