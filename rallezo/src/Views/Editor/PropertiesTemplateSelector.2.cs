/*
 * Picks the properties editor for a selected canvas object. Match accepts any ICanvasObject, and
 * Build maps the object's runtime type to a view type, then gets that view from the app's service
 * container. If data is null or its type has no entry, Build returns a "Not Found" text block
 * instead.
 */
using Avalonia.Controls.Templates;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.Views.Editor.Properties;
namespace rallezo.Views.Editor;

public class PropertiesTemplateSelector : IDataTemplate
{
    /// <summary>
    /// Lookup uses the exact runtime type, so a subclass of a listed type gets the fallback.
    /// </summary>
    private Dictionary<Type, Type> _viewTypeLookup = new Dictionary<Type, Type>
    {
        { typeof(TextCanvasObject), typeof(TextPropertiesView) },
        { typeof(PartNumbersCanvasObject), typeof(PartNumbersPropertiesView) },
        { typeof(PartInstrumentsCanvasObject), typeof(PartInstrumentsPropertiesView) },
        { typeof(WorkDetailsCanvasObject), typeof(WorkDetailsCanvasPropertiesView) },
        { typeof(ImageCanvasObject), typeof(ImagePropertiesView) },
        { typeof(RectangleCanvasObject), typeof(RectanglePropertiesView) }
    };

    public bool SupportsRecycling => false;

    public Avalonia.Controls.Control Build(object? data)
    {
        if (data is null)
        {
            return new Avalonia.Controls.TextBlock{Text = "Not Found"};
        }

        var viewModelType = data.GetType();
        if (_viewTypeLookup.TryGetValue(viewModelType, out Type? viewType))
        {
            // The service container supplies the instance, so each mapped view type needs to be
            // registered there.
            return (Avalonia.Controls.Control)App.GetService(viewType)!;
        }
        
        return new Avalonia.Controls.TextBlock{Text = $"Not Found: {viewModelType.Name}"};
    }

    public bool Match(object? data)
    {
        // Canvas objects with no entry still match here and get the named fallback from Build.
        return data is ICanvasObject;
    }
}
