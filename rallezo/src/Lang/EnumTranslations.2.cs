/*
 * Supplies XAML with a list of enum values paired with translated display text that refreshes when
 * the culture changes. ProvideValue returns a one-way Binding to the Items property of a new
 * EnumTranslationsProvider. The provider watches the TranslationSource's CurrentCulture and raises
 * a change notification for Items, so the binding reads Items again and gets a freshly built list
 * of EnumTranslationItem objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using ReactiveUI;

namespace rallezo.Lang;

/// <summary>
/// Generate runtime translations items for an enum type.
/// </summary>
public class EnumTranslations : MarkupExtension
{
    /// <summary>
    /// Rejects null and non-enum types up front, so the provider built from EnumType is handed an
    /// enum type for Enum.GetValues.
    /// </summary>
    public EnumTranslations(Type enumType)
    {
        EnumType = enumType ?? throw new ArgumentNullException(nameof(enumType));
        if (!enumType.IsEnum)
        {
            throw new ArgumentException("Provided type must be an enum.", nameof(enumType));
        }
    }

    public Type EnumType { get; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var translationSource = App.GetService<TranslationSource>();
        return new Binding
        {
            Source = new EnumTranslationsProvider(translationSource, EnumType),
            Path = nameof(EnumTranslationsProvider.Items),
            Mode = BindingMode.OneWay
        };
    }
}

internal class EnumTranslationsProvider : ReactiveObject
{
    private readonly TranslationSource _source;
    private readonly Type _enumType;

    public EnumTranslationsProvider(TranslationSource source, Type enumType)
    {
        _source = source;
        _enumType = enumType;

        // Re-evaluate when the culture changes
        _source
            .WhenAnyValue(x => x.CurrentCulture)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(Items)));
    }

    /// <summary>
    /// Not cached: each read rebuilds the list, which is why raising PropertyChanged alone is
    /// enough to pick up new translations.
    /// </summary>
    public IReadOnlyList<EnumTranslationItem> Items => GetEnumTranslationItems();

    private IReadOnlyList<EnumTranslationItem> GetEnumTranslationItems()
    {
        var enumValues = Enum.GetValues(_enumType).Cast<object>() ?? new List<EnumTranslationItem>();

        var result = new List<EnumTranslationItem>();
        foreach (var enumValue in enumValues)
        {
            // The key is the value's string form, for a defined member its name, so a member Red
            // is looked up as "Red".
            var translationKey = $"{enumValue}";
            var translation = _source[translationKey];
            result.Add(new EnumTranslationItem(enumValue, translation));
        }

        return result;
    }
}

public class EnumTranslationItem
{
    public EnumTranslationItem(object value, string displayText)
    {
        Value = value;
        DisplayText = displayText;
    }

    public object Value { get; }
    public string DisplayText { get; }

    // Ensure ComboBox templates and defaults display the translation.
    public override string ToString() => DisplayText;

    /// <summary>
    /// An item equals another item or a raw enum value when the wrapped values are equal, so an
    /// item can be matched against the enum value it holds; GetHashCode uses the same Value.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is EnumTranslationItem item)
            return Equals(Value, item.Value);

        if (obj is Enum enumValue)
            return Equals(Value, enumValue);

        return false;
    }

    public override int GetHashCode() => Value?.GetHashCode() ?? 0;
}
