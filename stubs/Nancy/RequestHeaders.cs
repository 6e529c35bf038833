// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nancy
{
    public class RequestHeaders
    {
        private readonly IDictionary<string, string[]> _headers;

        public RequestHeaders(IDictionary<string, string[]> headers)
        {
            _headers = new Dictionary<string, string[]>(headers ?? new Dictionary<string, string[]>(), StringComparer.OrdinalIgnoreCase);
        }

        public string Authorization => Value("Authorization");

        public string ContentType => Value("Content-Type");

        public long ContentLength => long.TryParse(Value("Content-Length"), out var length) ? length : 0;

        private string Value(string name) => _headers.TryGetValue(name, out var values) ? string.Join(",", values ?? new string[0]) : string.Empty;
    }
}
