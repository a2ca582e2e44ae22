/*
 * XAML markup extension that turns a translation key into a one-way binding on the indexer of the
 * shared TranslationSource.
 */
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using System;

namespace rallezo.Lang;

public class Translation : MarkupExtension
{
    #region Public Members

    public string Key { get; }

    #endregion

    #region Constructor

    public Translation(string key)
    {
        Key = key;
    }

    #endregion

    #region Implementation of MarkupExtension

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var service = App.GetService<TranslationSource>();
        // The path "[Key]" binds to the indexer. Because CurrentCulture raises a change for
        // "Item", the bound text refreshes when the language changes.
        var retval = new Binding($"[{Key}]", BindingMode.Default)
        {
            Mode = BindingMode.OneWay,
            Source = service
        };
        return retval;
    }

    #endregion

}
