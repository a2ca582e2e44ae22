/*
 * Code-behind for a ReactiveUI view typed to a TextCanvasObject view model.
 */
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.Properties;

using ViewModels.Editor.CanvasObjects;

public partial class TextPropertiesView : ReactiveUserControl<TextCanvasObject>
{
    public TextPropertiesView()
    {
        // Loads the markup's tabs and bindings; without it the control renders nothing.
        this.InitializeComponent();
    }
}
