/*
 * Shows a separator so that it can be seen on a chip: a space, a tab or a line break is shown as
 * a visible sign, and every other character as itself.
 */
using System.Globalization;
using System.Text;
using Avalonia.Data.Converters;

namespace rallezo.Converters;

public class SeparatorDisplayConverter : IValueConverter
{
    public static readonly SeparatorDisplayConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string separator) return value;

        var shown = new StringBuilder();
        foreach (var character in separator)
        {
            shown.Append(character switch
            {
                ' ' => "␣",
                '\t' => "⇥",
                '\n' => "↵",
                '\r' => "",
                _ => character.ToString(),
            });
        }

        return shown.ToString();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
