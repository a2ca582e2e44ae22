/*
 * Maps each kind of canvas object to the control that draws it on the page, resolving a new view
 * from the application's services for every object it builds. Match accepts any ICanvasObject, but
 * Build knows only the exact types in its table. Anything else, including a subclass of a listed
 * type, gets a text block with the type's name, and null data gets a plain placeholder text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using System.Collections.Generic;
using rallezo.ViewModels.Editor;
using rallezo.Views.Editor.CanvasObjects;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor;

public class CanvasObjectTemplateSelector : IDataTemplate
{
    private readonly Dictionary<Type, Type> _viewTypeLookup;

    public CanvasObjectTemplateSelector()
    {
        _viewTypeLookup = new Dictionary<Type, Type> {
            { typeof(TextCanvasObject), typeof(TextCanvasObjectView) },
            { typeof(PartNumbersCanvasObject), typeof(PartNumbersCanvasObjectView) },
            { typeof(PageNumbersCanvasObject), typeof(PageNumbersCanvasObjectView) },
            { typeof(PartInstrumentsCanvasObject), typeof(PartInstrumentsCanvasObjectView) },
            { typeof(WorkDetailsCanvasObject), typeof(WorkDetailsCanvasObjectView) },
            { typeof(ImageCanvasObject), typeof(ImageCanvasObjectView) },
            { typeof(RectangleCanvasObject), typeof(RectangleCanvasObjectView) },
            { typeof(OvalCanvasObject), typeof(OvalCanvasObjectView) },
            { typeof(LineCanvasObject), typeof(LineCanvasObjectView) },
            { typeof(CutCanvasObject), typeof(CutCanvasObjectView) },
            { typeof(ExcerptCanvasObject), typeof(ExcerptCanvasObjectView) },
            { typeof(FreeformCanvasObject), typeof(FreeformCanvasObjectView) },
            { typeof(FreeformLineCanvasObject), typeof(FreeformLineCanvasObjectView) },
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
        // Accepting every canvas object means an unmapped one still reaches Build and shows the
        // not-found text.
        return data is ICanvasObject;
    }

    /// <summary>
    /// With recycling off, the host builds a new view whenever its content changes rather than
    /// reusing the previous one, even for another object of the same type.
    /// </summary>
    public bool SupportsRecycling => false;
}
