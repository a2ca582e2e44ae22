/*
 * Supplies interface text to XAML as a markup extension. At runtime it returns a one-way binding
 * to the TranslationSource indexer, taken from the App's container, so the text refreshes when the
 * language changes. In design mode, or when no source can be resolved, it returns the fixed
 * English resource string, or the key itself when none exists.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;

namespace rallezo.Lang;

public sealed class Translation : MarkupExtension
{
    public string Key { get; }

    public Translation(string key)
    {
        // A null key is rejected here because the key becomes both the binding path and the
        // resource name.
        Key = key ?? throw new ArgumentNullException(nameof(key));
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // In design mode, read the translation directly from the resources
        if (global::Avalonia.Controls.Design.IsDesignMode)
        {
            return GetDesignTimeTranslation();
        }

        var translationSource = TryGetTranslationSource();
        if (translationSource == null)
        {
            // Fall back to the English resource text if the service is not available
            return GetDesignTimeTranslation();
        }

        // Return a binding expression that will update when the CurrentCulture changes
        var binding = new ReflectionBinding
        {
            Source = translationSource,
            Path = $"[{Key}]",
            Mode = BindingMode.OneWay
        };

        // The path "[Key]" binds to TranslationSource's indexer, which is re-read whenever the
        // culture setter raises its "Item" change notification.
        return binding;
    }

    private static TranslationSource? TryGetTranslationSource()
    {
        // Try to get the Application.Container from App
        if (Application.Current is App app)
        {
            var container = app.Container;
            return container?.GetService<TranslationSource>();
        }

        return null;
    }

    private string GetDesignTimeTranslation()
    {
        // In design mode, try to get the actual translation directly from Resources
        return Resources.ResourceManager.GetString(Key, CultureInfo.GetCultureInfo("en")) ?? Key;
    }
}
