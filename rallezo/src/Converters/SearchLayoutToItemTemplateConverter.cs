/*
 * Chooses the item data template for search results from a SearchLayout value, using the two
 * templates set as properties on the converter instance. List yields ListTemplate and every other
 * input yields CardTemplate, so an unset CardTemplate gives a null template in those cases. Only
 * forward conversion is supported.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Platform;
using System;

namespace rallezo.Converters
{
    public class SearchLayoutToItemTemplateConverter : IValueConverter
    {
        // Assign these in XAML
        public IDataTemplate? CardTemplate { get; set; }
        /// <summary>
        /// If this is left unset, the List layout converts to null.
        /// </summary>
        public IDataTemplate? ListTemplate { get; set; }

        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Only List maps to the list template. Card, any other layout and non-layout values
            // all use the card template.
            if (value is rallezo.Services.Integrations.SearchLayout mode)
            {
                return mode switch
                {
                    Services.Integrations.SearchLayout.List => ListTemplate,
                    Services.Integrations.SearchLayout.Card => CardTemplate,
                    _ => CardTemplate
                };
            }

            return CardTemplate;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

    }
}
