using System;
using System.ComponentModel;

namespace Chime.Enums
{
    /// <summary>
    /// The address of a user or endpoint, such as "sip:user@example.com".
    /// Two addresses are equal when they match ignoring case and the "sip:" prefix.
    /// Converts from a string implicitly, and is written as a plain string in JSON.
    /// </summary>
    [TypeConverter(typeof(SipUriConverter))]
    public sealed class SipUri : IEquatable<SipUri>
    {
        private const string SipPrefix = "sip:";

        private readonly string _uri;

        public SipUri(string uri)
        {
            _uri = uri?.Trim() ?? string.Empty;
        }

        public static implicit operator SipUri(string uri)
        {
            return uri == null ? null : new SipUri(uri);
        }

        public static bool operator ==(SipUri left, SipUri right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(SipUri left, SipUri right)
        {
            return !Equals(left, right);
        }

        public bool Equals(SipUri other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }

            return string.Equals(Address(), other.Address(), StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SipUri);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Address());
        }

        public override string ToString()
        {
            return _uri;
        }

        private string Address()
        {
            return _uri.StartsWith(SipPrefix, StringComparison.OrdinalIgnoreCase) ? _uri.Substring(SipPrefix.Length) : _uri;
        }
    }
}
