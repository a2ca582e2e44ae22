/*
 * Shifts a page spread to the left by the width of the add-fold-out button beside it while that
 * button shows (true), so the spread's pages stay where they are in spreads without it.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace rallezo.Converters;

public class BooleanToTranslateConverter : IValueConverter
{
    /// <summary>
    /// The button's width with its margins: 8 + 32 + 8.
    /// </summary>
    public double Offset { get; set; } = 48;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? new Thickness(-Offset, 0, 0, 0) : new Thickness(0);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
