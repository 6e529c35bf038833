using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Chime.Utils
{
    /// <summary>
    /// A dynamic object for templates (e.g. @Model.Custom.someField): members are looked up by name, optionally
    /// ignoring case, and a missing member can read as the empty string instead of failing.
    /// </summary>
    [Serializable]
    public class BetterExpando : DynamicObject
    {
        private readonly Dictionary<string, object> _values;
        private readonly bool _returnEmptyStringForMissingProperties;

        /// <param name="ignoreCase">Look up member names ignoring case.</param>
        /// <param name="returnEmptyStringForMissingProperties">Read a missing member as "" instead of failing.</param>
        /// <param name="root">Initial members (may be null).</param>
        public BetterExpando(bool ignoreCase, bool returnEmptyStringForMissingProperties, ExpandoObject root)
        {
            // With ignoreCase, Name and name are one member. If the root holds both, the later one
            // overwrites the earlier.
            _values = new Dictionary<string, object>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            _returnEmptyStringForMissingProperties = returnEmptyStringForMissingProperties;
            if (root != null)
            {
                foreach (var kv in (IDictionary<string, object>)root)
                {
                    _values[kv.Key] = kv.Value;
                }
            }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            if (_values.TryGetValue(binder.Name, out result))
            {
                return true;
            }

            // Returning false lets the dynamic binder raise its usual missing-member error to the
            // caller.
            if (_returnEmptyStringForMissingProperties)
            {
                result = string.Empty;
                return true;
            }

            return false;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            // Adds the member or overwrites it, and always succeeds.
            _values[binder.Name] = value;
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return _values.Keys;
        }
    }
}
