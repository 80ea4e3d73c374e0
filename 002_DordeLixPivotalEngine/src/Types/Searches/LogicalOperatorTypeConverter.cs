/*
 * Lets the component model turn a LogicalOperatorType into an RNodeImage, or that image's int
 * value, and back again. Only the And and Or images read back as real operators; every other image
 * or int reads back as None.
 */
using System;
using System.ComponentModel;
using System.Globalization;

using Pivotal.Private.Common;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
    /// <summary>
    /// Converts a logical operator to and from the node image (ClosedImage) that stores it in the
    /// query tree: And = ImageAnd, Or = ImageOr, None = ImageDefault.
    /// </summary>
    internal class LogicalOperatorTypeConverter : TypeConverter
    {
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			if (sourceType == typeof (int) || sourceType == typeof (RNodeImage)) { return true; }
			return base.CanConvertFrom(context, sourceType);
		}

		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			if (destinationType == typeof (int) || destinationType == typeof (RNodeImage)) { return true; }
			return base.CanConvertTo(context, destinationType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			if (value is int || value is RNodeImage)
			{
				// Both kinds of input go through Convert.ToInt32, so a plain int equal to ImageOr
				// maps exactly like the enum value ImageOr, and an int that matches no defined
				// image falls to None.
				switch ((RNodeImage)Convert.ToInt32(value, CultureInfo.InvariantCulture))
				{
					case RNodeImage.ImageAnd: return LogicalOperatorType.And;
					case RNodeImage.ImageOr: return LogicalOperatorType.Or;
					default: return LogicalOperatorType.None;
				}
			}
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			// Any other value type or destination type goes to the base converter, which normally
			// throws NotSupportedException.
			if (value is LogicalOperatorType && (destinationType == typeof (int) || destinationType == typeof (RNodeImage)))
			{
				RNodeImage image;
				switch ((LogicalOperatorType)value)
				{
					case LogicalOperatorType.And: image = RNodeImage.ImageAnd; break;
					case LogicalOperatorType.Or: image = RNodeImage.ImageOr; break;
					default: image = RNodeImage.ImageDefault; break;
				}
				// The image is unboxed to int only when an int was requested; otherwise the boxed
				// RNodeImage is returned.
				return destinationType == typeof (int) ? (object)(int)image : image;
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
    }
}
