/*
 * Turns a quick instrumentation's icon, a hex code point of the Flaticon font ("F12B"), into the
 * glyph that font draws, as QuickInstrumentationViewModel.IconGlyph does. Text that isn't hex gives
 * an empty string.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace rallezo.Converters;

public class IconGlyphConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        int.TryParse(value as string, NumberStyles.HexNumber, null, out var code) ? char.ConvertFromUtf32(code) : string.Empty;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
