/*
 * Code-behind that only loads the markup, which binds the line, its selection border and moving.
 */
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class FreeformLineCanvasObjectView : ReactiveUserControl<FreeformLineCanvasObject>
{
    public FreeformLineCanvasObjectView()
    {
        // Without this call the view stays empty and has no bindings or move behavior.
        InitializeComponent();
    }
}
