/*
 * Code-behind view bound to an ImageCanvasObject view model; construction only builds the
 * markup-declared controls.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.Properties
{
    public partial class ImagePropertiesView : ReactiveUserControl<ImageCanvasObject>
    {
        public ImagePropertiesView()
        {
            InitializeComponent(true);
        }
    }
}
