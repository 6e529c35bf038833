/*
 * Converts a SipUri to and from its string, so that code going through TypeDescriptor
 * (serializers, dictionary keys) treats it as plain text. Any other source or destination type
 * falls through to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Chime.Enums
{
    /// <summary>
    /// Converts a <see cref="SipUri"/> to and from its string, so that serializers
    /// (JSON for IPC and SignalR, dictionary keys) treat it as a string.
    /// </summary>
    public class SipUriConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string uri)
            {
                return new SipUri(uri);
            }

            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only a SipUri instance takes this branch. Null or any other value goes to the base
            // converter.
            if (destinationType == typeof(string) && value is SipUri sipUri)
            {
                return sipUri.ToString();
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
