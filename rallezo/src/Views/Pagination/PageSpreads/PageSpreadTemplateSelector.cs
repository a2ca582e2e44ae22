/*
 * Picks a spread's view by the exact runtime type of the spread model. A new instance is resolved
 * from the application's services on every call, since nothing is cached. Null data or an unmapped
 * type yields a text block naming the type, so an unknown spread shows as text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System.Collections.Generic;
using rallezo.ViewModels.Pagination.PageSpreads;

namespace rallezo.Views.Pagination.PageSpreads;

public class PageSpreadTemplateSelector : IDataTemplate
{
    private readonly Dictionary<Type, Type> _viewTypeLookup;

    public PageSpreadTemplateSelector()
    {
        // Lookup uses the exact type, so a subtype of a listed spread is not matched by its base's
        // entry.
        _viewTypeLookup = new Dictionary<Type, Type> {
            { typeof(SinglePageSpread), typeof(SinglePageSpreadView) },
            { typeof(TwoPageSpreadWithBothFoldOuts), typeof(TwoPageSpreadWithBothFoldOutsView) },
            { typeof(TwoPageSpreadWithLeftFoldOut), typeof(TwoPageSpreadWithLeftFoldOutView) },
            { typeof(TwoPageSpreadWithRightFoldOut), typeof(TwoPageSpreadWithRightFoldOutView) },
            { typeof(TwoPageSpread), typeof(TwoPageSpreadView) },
        };
    }

    public Control? Build(object? data)
    {
        if (data is null)
            return new TextBlock { Text = "Not Found" };

        var type = data.GetType();
        // Since this is meant to accommodate plugins, let's first have a look of those registered types.
        if (_viewTypeLookup.TryGetValue(type, out var viewType))
            return (Control)App.GetService(viewType)!;
        // If not, return a "Not implemented" view.
        return new TextBlock { Text = "Not Found: " + type.Name };
    }
        
    public bool Match(object? data)
    {
        return data is IPageSpread;
    }

    public bool SupportsRecycling => false;
}
