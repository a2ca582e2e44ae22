/*
 * Reactive Avalonia control whose ViewModel property holds the RectangleCanvasObject it displays.
 */
using Avalonia.Controls;
using ReactiveUI.Avalonia;
using rallezo.Behaviors;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class RectangleCanvasObjectView : ReactiveUserControl<RectangleCanvasObject>
{
    public RectangleCanvasObjectView()
    {
        // Loads the paired markup; named children exist only after this runs.
        InitializeComponent();
    }
}
