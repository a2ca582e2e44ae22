/*
 * Turns a colour into a brush of that colour made fully transparent, so the area it fills still
 * takes pointer input but covers nothing. Anything that is not a colour gives the transparent
 * brush.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace rallezo.Converters;

public class TransparentConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        Color color => new SolidColorBrush(color, 0),
        ISolidColorBrush brush => new SolidColorBrush(brush.Color, 0),
        _ => Brushes.Transparent,
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
