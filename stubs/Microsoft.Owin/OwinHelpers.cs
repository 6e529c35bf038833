// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Owin
{
    internal static class OwinHelpers
    {
        public static Dictionary<string, string> ParseQuery(string text)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // Pairs are split only at '&' here; Katana's query and form parsing also splits at
            // ';'.
            foreach (var pair in (text ?? string.Empty).TrimStart('?').Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                var eq = pair.IndexOf('=');
                var key = Decode(eq < 0 ? pair : pair.Substring(0, eq));
                var value = eq < 0 ? string.Empty : Decode(pair.Substring(eq + 1));
                result[key] = result.TryGetValue(key, out var previous) ? previous + "," + value : value;
            }
            return result;
        }

        public static Dictionary<string, string> ReadForm(Stream body)
        {
            using (var reader = new StreamReader(body, Encoding.UTF8, false, 4096, true))
            {
                return ParseQuery(reader.ReadToEnd());
            }
        }

        public static Dictionary<string, string> ParseCookies(string header)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // Cookie names and values stay percent-encoded here, unlike Katana, which unescapes
            // them; in both, the first cookie of a name wins.
            foreach (var part in (header ?? string.Empty).Split(';', ','))
            {
                var eq = part.IndexOf('=');
                if (eq > 0 && !result.ContainsKey(part.Substring(0, eq).Trim()))
                {
                    result[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
                }
            }
            return result;
        }

        public static string Base64UrlEncode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static byte[] Base64UrlDecode(string text)
        {
            var s = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
    }
}
