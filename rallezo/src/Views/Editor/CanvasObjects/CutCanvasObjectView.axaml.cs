/*
 * Code-behind that loads the markup binding a cut-path view model to the canvas control.
 */
using Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class CutCanvasObjectView : ReactiveUserControl<CutCanvasObject>
{
    public CutCanvasObjectView()
    {
        // Loads the markup; without it no canvas, bindings or drag behavior exist.
        InitializeComponent();
    }
}
