/*
 * Properties view for an image canvas object, with its layout defined in markup.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.Properties;

public partial class ImagePropertiesView : ReactiveUserControl<ImageCanvasObject>
{
    public ImagePropertiesView()
    {
        // Builds the image preview and placement tabs declared in the markup.
        InitializeComponent();
    }
}
