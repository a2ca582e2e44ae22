/*
 * Code-behind that only loads the markup; bindings to TextCanvasObject drive everything else.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class TextCanvasObjectView : ReactiveUserControl<TextCanvasObject>
{
    public TextCanvasObjectView()
    {
        InitializeComponent();
    }
}
