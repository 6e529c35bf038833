using System;

namespace Chime.Utils.Attributes
{
    /// <summary>
    /// The display text of an enum member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumMemberAttribute : Attribute
    {
        /// <summary>
        /// The text is stored as given. Null is not rejected.
        /// </summary>
        public EnumMemberAttribute(string value)
        {
            Value = value;
        }

        /// <summary>The display text.</summary>
        public string Value { get; }
    }
}
