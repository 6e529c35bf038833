// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Linq;

namespace Microsoft.Owin
{
    public struct PathString
    {
        public PathString(string value)
        {
            Value = string.IsNullOrEmpty(value) ? null : value;
        }

        public string Value { get; }

        public bool HasValue => Value != null;

        public override string ToString() => Value ?? string.Empty;

        internal string ToUriComponent() => string.Join("/", ToString().Split('/').Select(Uri.EscapeDataString));
    }
}
