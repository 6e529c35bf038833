// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;
using System.ComponentModel;
using System.Dynamic;
using System.Globalization;

namespace Nancy
{
    /// <summary>One value of a DynamicDictionary; converts to the type it is assigned or cast to (strings are parsed).</summary>
    public class DynamicDictionaryValue : DynamicObject
    {
        public DynamicDictionaryValue(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public bool HasValue => Value != null;

        public object ConvertTo(Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (Value == null)
            {
                return !type.IsValueType || target != type ? null : throw new InvalidCastException($"No value to convert to {type.Name}");
            }
            if (type.IsInstanceOfType(Value))
            {
                return Value;
            }
            var converter = TypeDescriptor.GetConverter(target);
            return Value is string text && converter.CanConvertFrom(typeof(string))
                ? converter.ConvertFromInvariantString(text.Trim())
                : Convert.ChangeType(Value, target, CultureInfo.InvariantCulture);
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            result = ConvertTo(binder.Type);
            return true;
        }

        public override string ToString() => Value == null ? string.Empty : Convert.ToString(Value, CultureInfo.InvariantCulture);

        public override bool Equals(object obj)
        {
            var other = obj is DynamicDictionaryValue value ? value.Value : obj;
            if (other == null || Value == null)
            {
                return other == Value;
            }
            try
            {
                return Equals(ConvertTo(other.GetType()), other);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override int GetHashCode() => Value?.GetHashCode() ?? 0;

        public static bool operator ==(DynamicDictionaryValue value, object other) => value?.Equals(other) ?? other == null;

        public static bool operator !=(DynamicDictionaryValue value, object other) => !(value == other);

        public static implicit operator string(DynamicDictionaryValue value) => (string)value.ConvertTo(typeof(string));

        /// <summary>
        /// With no value, this and the other conversions to value types throw InvalidCastException
        /// in this stub, unlike Nancy, whose int, long and bool conversions give 0 or false.
        /// </summary>
        public static implicit operator int(DynamicDictionaryValue value) => (int)value.ConvertTo(typeof(int));

        public static implicit operator long(DynamicDictionaryValue value) => (long)value.ConvertTo(typeof(long));

        public static implicit operator bool(DynamicDictionaryValue value) => (bool)value.ConvertTo(typeof(bool));

        public static implicit operator Guid(DynamicDictionaryValue value) => (Guid)value.ConvertTo(typeof(Guid));

        public static implicit operator DateTime(DynamicDictionaryValue value) => (DateTime)value.ConvertTo(typeof(DateTime));
    }
}
