/*
 * Negates a bool, both ways; anything that is not a bool passes through unchanged.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace rallezo.Converters;

public class InverseBooleanConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is bool b ? !b : value;
}
