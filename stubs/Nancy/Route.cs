// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.Globalization;
using System.Linq;

namespace Nancy
{
    /// <summary>
    /// A route of a module: literal segments match case-insensitively, {name} takes any segment, {name:int} and
    /// {name:bool} only one that parses (the parameter then holds the parsed value).
    /// </summary>
    internal class Route
    {
        private readonly string[] _segments;

        public Route(string method, string path, Type moduleType, int index)
        {
            Method = method;
            ModuleType = moduleType;
            Index = index;
            _segments = Split(path);
            Score = _segments.Sum(s => !s.StartsWith("{") ? 100 : s.Contains(":") ? 10 : 1);
        }

        public string Method { get; }
        public Type ModuleType { get; }
        public int Index { get; }

        /// <summary>Literal segments weigh more than constrained parameters, and these more than plain ones.</summary>
        public int Score { get; }

        public static string[] Split(string path) => path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>The route parameters if the path's segments match, else null.</summary>
        public DynamicDictionary Match(string[] segments)
        {
            if (segments.Length != _segments.Length)
            {
                return null;
            }
            var parameters = new DynamicDictionary();
            for (var i = 0; i < segments.Length; i++)
            {
                var pattern = _segments[i];
                if (!pattern.StartsWith("{") || !pattern.EndsWith("}"))
                {
                    if (!string.Equals(pattern, segments[i], StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                    continue;
                }
                var parts = pattern.Substring(1, pattern.Length - 2).Split(':');
                object value = segments[i];
                if (parts.Length > 1)
                {
                    if (parts[1] == "int" && int.TryParse(segments[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                    {
                        value = number;
                    }
                    else if (parts[1] == "bool" && bool.TryParse(segments[i], out var flag))
                    {
                        value = flag;
                    }
                    else
                    {
                        return null;
                    }
                }
                parameters[parts[0]] = value;
            }
            return parameters;
        }
    }
}
