/*
 * Loads the XAML markup for a view whose data context is a LineCanvasObject.
 */
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.CanvasObjects;

public class LineCanvasObjectView : ReactiveUserControl<LineCanvasObject>
{
    public LineCanvasObjectView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// With false, no markup is loaded and the control stays empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
