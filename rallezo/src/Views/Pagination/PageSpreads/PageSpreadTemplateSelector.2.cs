/*
 * Maps page spread view models to their view controls for Avalonia data templating. Match accepts
 * any IPageSpread, and Build looks up the data's exact runtime type in a fixed table and resolves
 * the matching view through App.GetService.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using rallezo.ViewModels.Pagination.PageSpreads;
using System;
using System.Collections.Generic;

namespace rallezo.Views.Pagination.PageSpreads;

public class PageSpreadTemplateSelector : IDataTemplate
{
    public bool SupportsRecycling => false;
    public Control Build(object? data)
    {
        if(data == null)
        {
            return new TextBlock { Text = "Not Found" };
        }

        Type inputType = data.GetType();

        // The lookup uses the exact runtime type, so a subclass of TwoPageSpread would not resolve
        // to TwoPageSpreadView and would get the "Not Found" text instead.
        if (_viewTypeLookup.TryGetValue(inputType, out var viewType))
        {
            // The resolved service must be a Control, or this cast throws.
            return (Control)App.GetService(viewType);
        }

        return new TextBlock { Text = "Not Found: " + inputType.Name };
    }

    public bool Match(object? data)
    {
        return data is IPageSpread;
    }

    /// <summary>
    /// Each entry pairs a spread view-model type with the view type resolved for it.
    /// </summary>
    private Dictionary<Type, Type> _viewTypeLookup = new Dictionary<Type, Type>
    {
        { typeof(SinglePageSpread), typeof(SinglePageSpreadView) },
        { typeof(TwoPageSpreadWithBothFoldOuts), typeof(TwoPageSpreadWithBothFoldOutsView) },
        { typeof(TwoPageSpreadWithLeftFoldOut), typeof(TwoPageSpreadWithLeftFoldOutView) },
        { typeof(TwoPageSpreadWithRightFoldOut), typeof(TwoPageSpreadWithRightFoldOutView) },
        { typeof(TwoPageSpread), typeof(TwoPageSpreadView) }
    };
}
