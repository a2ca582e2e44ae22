/*
 * Loads the XAML markup for a view whose data context is a LineCanvasObject.
 */
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class LineCanvasObjectView : ReactiveUserControl<LineCanvasObject>
{
    public LineCanvasObjectView()
    {
        InitializeComponent();
    }
}
