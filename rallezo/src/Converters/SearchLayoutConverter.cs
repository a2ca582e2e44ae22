/*
 * Chooses the panel that lays out search results: a wrapping row of cards for the card layout, a
 * column for the list layout.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using rallezo.Services.Integrations;

namespace rallezo.Converters;

public class SearchLayoutConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        SearchLayout.List => new FuncTemplate<Panel?>(() => new StackPanel()),
        _ => new FuncTemplate<Panel?>(() => new WrapPanel()),
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
