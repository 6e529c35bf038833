// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using System;

namespace RazorEngine.Templating
{
    /// <summary>One part of an attribute value, as the generated code of a template hands it to WriteAttribute.</summary>
    public class AttributeValue
    {
        public AttributeValue(string prefix, object value, bool literal)
        {
            Prefix = prefix;
            Value = value;
            Literal = literal;
        }

        public string Prefix { get; }
        public object Value { get; }
        public bool Literal { get; }

        public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<object, int>, bool> value)
            => new AttributeValue(value.Item1.Item1, value.Item2.Item1, value.Item3);

        public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<string, int>, bool> value)
            => new AttributeValue(value.Item1.Item1, value.Item2.Item1, value.Item3);
    }
}
