/*
 * Two-way numeric converter. Toward the view it turns any IConvertible value into a decimal, and
 * null or blank text becomes 0. Toward the source it converts to int, float, double, decimal or
 * long, chosen by the requested target type.
 */
using System;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace rallezo.Converters
{
    internal class NullBlocker : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Blank input maps to zero instead of failing; a value that is not IConvertible throws
            // InvalidCastException at the cast below.
            if (value is null || value is string s && string.IsNullOrWhiteSpace(s))
                return 0m;
            return ((IConvertible)value).ToDecimal(culture);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // A null edit leaves the source property unchanged instead of writing a value.
            if (value is null)
                return BindingOperations.DoNothing;

            if (value is string s && string.IsNullOrWhiteSpace(s))
            {
                // Whitespace text, such as a cleared field, writes a zero of the exact target type
                // so the boxed value matches the source property; any other target type throws.
                return targetType == typeof(int) ? 0 :
                       targetType == typeof(float) ? 0f :
                       targetType == typeof(double) ? 0d :
                       targetType == typeof(decimal) ? 0m :
                       targetType == typeof(long) ? 0L :
                       throw new ArgumentNullException("Unsupported type: " + targetType.FullName);
            }

            // Conversion uses the binding culture, so under a culture with a comma decimal
            // separator the text "1,5" gives 1.5; text that does not parse throws.
            return targetType == typeof(int) ? ((IConvertible)value).ToInt32(culture) :
                   targetType == typeof(float) ? ((IConvertible)value).ToSingle(culture) :
                   targetType == typeof(double) ? ((IConvertible)value).ToDouble(culture) :
                   targetType == typeof(decimal) ? ((IConvertible)value).ToDecimal(culture) :
                   targetType == typeof(long) ? ((IConvertible)value).ToInt64(culture) :
                   throw new ArgumentNullException("Unsupported type: " + targetType.FullName);
        }
    }
}
