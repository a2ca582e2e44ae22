/*
 * Turns canvas object view models into their view controls for Avalonia templating: Match accepts
 * any ICanvasObject, and Build resolves the view registered for the object's exact type.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.Views.Editor.CanvasObjects;
using System;
using System.Collections.Generic;

namespace rallezo.Views.Editor;

public class CanvasObjectTemplateSelector : IDataTemplate
{
    /// <summary>
    /// Keys are exact runtime types, so a subclass of a listed type has no entry and falls through
    /// to the Not Found text.
    /// </summary>
    private Dictionary<Type, Type> _viewTypeLookup = new()
    {
        [typeof(TextCanvasObject)] = typeof(TextCanvasObjectView),
        [typeof(PartNumbersCanvasObject)] = typeof(PartNumbersCanvasObjectView),
        [typeof(PartInstrumentsCanvasObject)] = typeof(PartInstrumentsCanvasObjectView),
        [typeof(WorkDetailsCanvasObject)] = typeof(WorkDetailsCanvasObjectView),
        [typeof(ImageCanvasObject)] = typeof(ImageCanvasObjectView),
        [typeof(RectangleCanvasObject)] = typeof(RectangleCanvasObjectView),
    };

    public bool SupportsRecycling => false;

    public Control? Build(object? data)
    {
        if (data is null)
        {
            return new TextBlock { Text = "Not Found" };
        }

        var valueType = data.GetType();

        if (_viewTypeLookup.TryGetValue(valueType, out var viewType))
        {
            // The view comes from App.GetService rather than a constructor, and the cast assumes
            // the resolved instance is a Control.
            return (Control)App.GetService(viewType);
        }

        return new TextBlock { Text = "Not Found: " + valueType.Name };
    }

    public bool Match(object? data)
    {
        return data is ICanvasObject;
    }
}
