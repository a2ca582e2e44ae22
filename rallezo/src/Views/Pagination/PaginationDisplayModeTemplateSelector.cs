/*
 * Chooses the view shown for a pages view model by the model's exact runtime type and resolves it
 * from the application's services. Each model instance keeps the control first built for it, so
 * showing the same model again returns the same view. Null data or an unmapped type gets a text
 * block instead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using rallezo.ViewModels.Pagination;

namespace rallezo.Views.Pagination;

public class PaginationDisplayModeTemplateSelector : IDataTemplate
{
    /// <summary>
    /// Keyed weakly by the model object itself, so a cached view is kept only while its model is
    /// alive, and never outlives it.
    /// </summary>
    private readonly ConditionalWeakTable<object, Control> _views;
    private readonly Dictionary<Type, Type> _viewTypeLookup;

    public PaginationDisplayModeTemplateSelector()
    {
        _views = new();
        _viewTypeLookup = new Dictionary<Type, Type> {
            { typeof(SinglePagesViewModel), typeof(SinglePagesView) },
            { typeof(BookletPagesViewModel), typeof(BookletPagesView) },
        };
    }

    public Control? Build(object? data)
    {
        if (data is null)
            return new TextBlock { Text = "Not Found" };

        if(_views.TryGetValue(data, out var view))
            return view;

        // Lookup is by exact type, so a subclass of a mapped model finds no entry.
        if (_viewTypeLookup.TryGetValue(data.GetType(), out var type))
        {
            var control = (Control)App.GetService(type)!;
            _views.AddOrUpdate(data, control);
            return control;
        }
        // If not, return a "Not implemented" view.
        return new TextBlock { Text = "Not Found: " + data.GetType() };
    }
        
    public bool Match(object? data)
    {
        return data is IPagesViewModel;
    }

    public bool SupportsRecycling => false;
}
