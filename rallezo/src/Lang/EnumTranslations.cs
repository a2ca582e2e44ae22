/*
 * Turns enum types into translated display data for XAML. EnumTranslations yields a one-way
 * binding to a provider whose Items list is rebuilt on each read and re-announced whenever the
 * translation source's CurrentCulture changes. EnumValueTranslation yields a multi-binding that
 * translates a single bound value and runs again when the culture changes. Both look a value up by
 * its member name. Both fall back to the English resources when no translation source is
 * available, as in the designer.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using Avalonia;
using Avalonia.Controls;
using ReactiveUI;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;

namespace rallezo.Lang;

/// <summary>
/// A custom XAML extension for automatically translating Enum values to a list of translated values.
/// The translations are automatically updated when the culture changes.
/// </summary>
/// <remarks>
/// This extension can be used in the <see cref="ComboBox.ItemsSource"/> property.
/// </remarks>
public sealed class EnumTranslations : MarkupExtension {
    public Type EnumType { get; }

    public EnumTranslations(Type enumType) {
        // Checked here so the provider can treat every public static field of the type as an enum
        // member.
        EnumType = enumType ?? throw new ArgumentNullException(nameof(enumType));
        if (!EnumType.IsEnum) {
            throw new ArgumentException("Provided type must be an enum.", nameof(enumType));
        }
    }

    public override object ProvideValue(IServiceProvider serviceProvider) {
        // A new provider is created for each use; with no translation source it never refreshes
        // and shows English texts.
        var source = new EnumTranslationsProvider(TryGetTranslationSource(), EnumType);
        if (serviceProvider.GetService<IProvideValueTarget>()?.TargetObject is Visual visual) {
            visual.AttachedToVisualTree += (_, _) => source.Attach();
            visual.DetachedFromVisualTree += (_, _) => source.Detach();
        }

        // A binding is returned rather than a plain list so the target reads Items again when the
        // provider raises a change notification for it.
        return new ReflectionBinding {
            Source = source, Path = nameof(EnumTranslationsProvider.Items), Mode = BindingMode.OneWay
        };
    }

    private static TranslationSource? TryGetTranslationSource() {
        // The designer has no running App container, so design previews take the English fallback
        // path.
        if (Design.IsDesignMode) {
            return null;
        }

        // Yields null when the current application is not App, its Container is null, or no
        // TranslationSource is registered.
        return
            Application.Current is App app &&
            app.Container is { } serviceProvider
                ? serviceProvider.GetService<TranslationSource>()
                : null;
    }
}

/// <summary>
/// Internal provider class that automatically updates translations when the culture changes.
/// </summary>
internal sealed class EnumTranslationsProvider : ReactiveObject {
    private readonly TranslationSource? _source;
    private readonly Type _enumType;
    private IDisposable? _subscription;

    /// <summary>
    /// Computed on every read, so the notification raised on a culture change makes bindings pick
    /// up freshly translated texts.
    /// </summary>
    public IReadOnlyList<EnumTranslationItem> Items => GetEnumTranslationItems();

    public EnumTranslationsProvider(TranslationSource? source, Type enumType) {
        _source = source;
        _enumType = enumType;

        // Subscribe to culture changes
        Attach();
    }

    public void Attach() {
        if (_source != null && _subscription == null) {
            // WhenAnyValue emits the current culture at once and then each change; every emission
            // tells bindings that Items is stale.
            _subscription = _source
                .WhenAnyValue(source => source.CurrentCulture)
                .Subscribe(_ => this.RaisePropertyChanged(nameof(Items)));
        }
    }

    public void Detach() {
        _subscription?.Dispose();
        _subscription = null;
    }

    private IReadOnlyList<EnumTranslationItem> GetEnumTranslationItems() {
        // For an enum, the public static fields are exactly its named members, so GetValue(null)
        // yields each boxed value.
        var enumValues = _enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => field.GetValue(null))
            .ToList();

        var result = new List<EnumTranslationItem>();

        foreach (var enumValue in enumValues) {
            // The member name is the resource key; for example, a member Metric is translated
            // under the key Metric.
            var key = enumValue!.ToString() ?? String.Empty;
            // Falls back to the English resource when there is no source or the source returns
            // null for the key.
            var text = _source?[key] ?? GetDesignTimeTranslation(key);
            result.Add(new EnumTranslationItem(enumValue, text));
        }

        return result;
    }

    private string GetDesignTimeTranslation(string key) {
        var culture = CultureInfo.GetCultureInfo("en");
        // A key with no English resource is shown as the raw member name.
        return Resources.ResourceManager.GetString(key, culture) ?? key;
    }
}

/// <summary>
/// Represents an enum value with its translated display text.
/// </summary>
public class EnumTranslationItem {
    public object Value { get; }
    public string DisplayText { get; }

    public EnumTranslationItem(object value, string displayText) {
        Value = value;
        DisplayText = displayText;
    }

    public override string ToString() => DisplayText;

    /// <summary>
    /// Matching a raw Enum lets a selection bound to an enum property find its item in the list;
    /// items compare only by Value, never by DisplayText.
    /// </summary>
    public override bool Equals(object? obj) {
        return obj switch {
            EnumTranslationItem item => Equals(Value, item.Value),
            Enum enumValue => Equals(Value, enumValue),
            _ => false
        };
    }

    public override int GetHashCode() {
        // Hashes only Value, consistent with Equals.
        return Value?.GetHashCode() ?? 0;
    }
}



/// <summary>
/// A custom XAML extension for translating enum values to human-readable text using TranslationSource.
/// </summary>
public class EnumValueTranslation : MarkupExtension {
    private readonly TranslationSource? _translationSource;

    public BindingBase PathBinding { get; set; }

    /// <summary>
    /// The translation source is resolved once, when the extension is constructed.
    /// </summary>
    public EnumValueTranslation(BindingBase pathBinding)
        : this(pathBinding, App.TryGetService<TranslationSource>()) {
    }

    public EnumValueTranslation(BindingBase pathBinding, TranslationSource? translationSource) {
        PathBinding = pathBinding ?? throw new ArgumentNullException(nameof(pathBinding));
        _translationSource = translationSource;
    }

    public override object ProvideValue(IServiceProvider serviceProvider) {
        var multiBinding = new MultiBinding {
            Mode = BindingMode.OneWay,
            Converter = new FuncMultiValueConverter<object, string>(values => {
                // The first binding value is the enum; any later value is only the culture and is
                // ignored.
                var enumValue = values.FirstOrDefault();

                if (enumValue == null) {
                    return "";
                }

                var text = $"{enumValue}";
                // Same lookup as the list provider: the member name is the key, and English
                // resources are used without a source.
                var translation = _translationSource == null
                    ? Resources
                        .ResourceManager
                        .GetString(text, CultureInfo.GetCultureInfo("en"))
                    : _translationSource[text];

                // If no translation is found, the value's own text is shown.
                return translation ?? enumValue.ToString() ?? "";
            })
        };

        // Add the enum value binding
        multiBinding.Bindings.Add(PathBinding);

        // Add culture change dependency if we have a translation source
        if (_translationSource != null) {
            // The converter ignores this value; binding to CurrentCulture only forces the
            // converter to run again when the language switches.
            multiBinding.Bindings.Add(new Binding {
                Source = _translationSource,
                Path = nameof(TranslationSource.CurrentCulture),
                Mode = BindingMode.OneWay
            });
        }

        return multiBinding;
    }
}
