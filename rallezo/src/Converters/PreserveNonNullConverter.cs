/*
 * Passes a value through both ways, except that a null coming back from the control leaves the
 * source as it is: a list that is refilled sets its selection to null for a moment, and the
 * chosen value must survive that.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace rallezo.Converters;

public class PreserveNonNullConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value ?? BindingOperations.DoNothing;
}
