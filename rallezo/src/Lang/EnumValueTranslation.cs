/*
 * Shows the translation of a bound value, usually an enum. The caller's PathBinding is combined in
 * a MultiBinding with a one-way binding to the TranslationSource's CurrentCulture; the converter
 * ignores the culture value, but its change makes the MultiBinding convert again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace rallezo.Lang;

/// <summary>
/// Return translated value.
/// If value cannot be found, return value.
///
/// Usage: {lang:EnumValueTranslation Path=MyEnumValue}
/// </summary>
public class EnumValueTranslation : MarkupExtension
{
    private readonly TranslationSource _translationSource;

    public EnumValueTranslation(BindingBase pathBinding)
    {
        PathBinding = pathBinding ?? throw new ArgumentNullException(nameof(pathBinding));
        _translationSource = App.GetService<TranslationSource>();
    }

    public BindingBase PathBinding { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        Binding culture = new Binding
        {
            Source = _translationSource,
            Path = nameof(TranslationSource.CurrentCulture),
            Mode = BindingMode.OneWay,
        };

        var xx = new MultiBinding
        {
            Mode = BindingMode.OneWay,
            Converter = new FuncMultiValueConverter<object?, string>((IEnumerable<object?> values) => {

                // Only the first value, from PathBinding, is translated, and null yields an empty
                // string. When the lookup returns null, the value's own string form is shown.
                object? value = values.FirstOrDefault();
                if (value == null) return "";

                string translationKey = $"{value}";
                return _translationSource[translationKey] ?? (value?.ToString() ?? "");
            }),
            Bindings = {
                PathBinding,
                culture
            }
        };
        return xx;
    }
}
