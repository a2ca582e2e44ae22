/*
 * Chooses the theme of a search result's list item from the search layout, as
 * SearchLayoutToItemTemplateConverter chooses its template: the list layout takes ListTheme, any
 * other value CardTheme.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Styling;
using rallezo.Services.Integrations;

namespace rallezo.Converters;

public class SearchLayoutResourceConverter : IValueConverter
{
    public ControlTheme? CardTheme { get; set; }
    public ControlTheme? ListTheme { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is SearchLayout.List ? ListTheme : CardTheme;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
