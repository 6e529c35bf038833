// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;

namespace Nancy
{
    /// <summary>Case-insensitive bag of values (query, form, route parameters, ViewBag), read by index or as members.</summary>
    public class DynamicDictionary : DynamicObject, IEnumerable<string>
    {
        private readonly Dictionary<string, DynamicDictionaryValue> _values = new Dictionary<string, DynamicDictionaryValue>(StringComparer.OrdinalIgnoreCase);

        public dynamic this[string name]
        {
            get => _values.TryGetValue(name, out var value) ? value : new DynamicDictionaryValue(null);
            set => _values[name] = (object)value as DynamicDictionaryValue ?? new DynamicDictionaryValue((object)value);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            this[binder.Name] = value;
            return true;
        }

        public override IEnumerable<string> GetDynamicMemberNames() => _values.Keys;

        public IEnumerator<string> GetEnumerator() => _values.Keys.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
