/*
 * Avalonia ReactiveUI user control bound to an ImageCanvasObject view model; its constructor only
 * loads its markup.
 */
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class ImageCanvasObjectView : ReactiveUserControl<ImageCanvasObject>
{
    public ImageCanvasObjectView()
    {
        InitializeComponent();
    }
}
