/*
 * Converts between an Encoding and a display string, presumably for a property grid or designer. A
 * string is resolved to an Encoding through ResolveEncoding, and an Encoding becomes its
 * EncodingName. ConvertFrom and ConvertTo use the same branches, so the conversion direction
 * depends only on the runtime type of value.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace EncodingEditing
{
    class EncodingConverter : TypeConverter
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Both string and Encoding are accepted as sources, so an Encoding passed in
            // round-trips to its name.
            return sourceType == typeof(string) || sourceType == typeof(System.Text.Encoding);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                if (value == null)
                {
                    return System.Text.Encoding.ASCII;
                }
                else
                {
                    return ResolveEncoding((string)value);
                }
            }
            else
            {
                // Any non-string value reaches this branch, so null yields an empty string, and a
                // non-Encoding object makes the cast below throw InvalidCastException.
                if (value == null)
                {
                    return "";
                }
                else
                {
                    return ((System.Text.Encoding)value).EncodingName;
                }
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || destinationType == typeof(System.Text.Encoding);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // destinationType is ignored, so asking for a string while passing a string still
            // returns an Encoding.
            if (value is string)
            {
                if (value == null)
                {
                    return System.Text.Encoding.ASCII;
                }
                else
                {
                    return ResolveEncoding((string)value);
                }
            }
            else
            {
                if (value == null)
                {
                    return "";
                }
                else
                {
                    return ((System.Text.Encoding)value).EncodingName;
                }
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public EncodingConverter()
        {
        }
        /// <summary>
        /// Tries an exact, case-sensitive match on EncodingName first, so display names such as
        /// "Unicode (UTF-8)" round-trip. Otherwise it falls back to name lookup.
        /// </summary>
        private static System.Text.Encoding ResolveEncoding(string name)
        {
            foreach (EncodingInfo info in System.Text.Encoding.GetEncodings())
            {
                // Each installed EncodingInfo is materialised here, so the cost of a lookup grows
                // with the number of installed encodings.
                System.Text.Encoding candidate = info.GetEncoding();
                if (candidate.EncodingName == name)
                {
                    return candidate;
                }
            }
            // Handles web names such as "utf-8". An unknown name makes GetEncoding throw
            // ArgumentException, which propagates to the caller.
            return System.Text.Encoding.GetEncoding(name);
        }
    }
}
