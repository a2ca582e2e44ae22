/*
 * Chooses the property editor shown for a canvas object by the object's exact type, resolving a
 * fresh view from the application's services on each call. Rectangles and ovals share one
 * properties view, while every other listed kind has its own. Null or unmapped data yields a text
 * block instead of an editor.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System.Collections.Generic;
using rallezo.ViewModels.Editor;
using rallezo.Views.Editor.CanvasObjects;
using rallezo.Views.Editor.Properties;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor;

public class PropertiesTemplateSelector : IDataTemplate
{
    private readonly Dictionary<Type, Type> _viewTypeLookup;

    public PropertiesTemplateSelector()
    {
        // Ovals map to the rectangle properties view, so that view is also built with an
        // OvalCanvasObject as its data.
        _viewTypeLookup = new Dictionary<Type, Type> {
            { typeof(TextCanvasObject), typeof(TextPropertiesView) },
            { typeof(PartNumbersCanvasObject), typeof(PartNumbersPropertiesView) },
            { typeof(PageNumbersCanvasObject), typeof(PageNumbersPropertiesView) },
            { typeof(PartInstrumentsCanvasObject), typeof(PartInstrumentsPropertiesView) },
            { typeof(WorkDetailsCanvasObject), typeof(WorkDetailsCanvasPropertiesView) },
            { typeof(ImageCanvasObject), typeof(ImagePropertiesView) },
            { typeof(RectangleCanvasObject), typeof(RectanglePropertiesView) },
            { typeof(OvalCanvasObject), typeof(RectanglePropertiesView) },
            { typeof(LineCanvasObject), typeof(LinePropertiesView) },
            { typeof(CutCanvasObject), typeof(CutPropertiesView ) },
            { typeof(ExcerptCanvasObject), typeof(ExcerptPropertiesView) },
            { typeof(FreeformCanvasObject), typeof(FreeformPropertiesView) },
            { typeof(FreeformLineCanvasObject), typeof(FreeformLinePropertiesView) },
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
        // Any canvas object matches here, so an unlisted one still reaches Build and shows the
        // not-found text.
        return data is ICanvasObject;
    }

    /// <summary>
    /// Recycling is off, so a new editor is built whenever the content changes.
    /// </summary>
    public bool SupportsRecycling => false;
}
