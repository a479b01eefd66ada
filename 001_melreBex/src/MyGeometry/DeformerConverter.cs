/*
 * Lets a Deformer show as an expandable entry in property grids and converts a Deformer value to
 * text through its own ToString. All other requests fall through to the ExpandableObjectConverter
 * behaviour.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace MyGeometry
{
    public class DeformerConverter : ExpandableObjectConverter
    {
        /// <summary>
        /// Reports that conversion to Deformer itself is supported; every other target type is
        /// answered by the base converter.
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(Deformer))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only a Deformer heading to string is handled here; a mismatched value or target goes
            // to the base converter.
            if ((destinationType == typeof(string)) && (value is Deformer))
            {
                Deformer p = (Deformer)value;
                return p.ToString();
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
