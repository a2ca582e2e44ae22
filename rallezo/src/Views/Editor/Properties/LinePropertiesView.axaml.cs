/*
 * Code-behind for the panel whose markup bindings edit a LineCanvasObject's appearance and
 * placement.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.Properties;

public partial class LinePropertiesView : ReactiveUserControl<LineCanvasObject>
{
    public LinePropertiesView()
    {
        // Builds the controls and bindings declared in the markup.
        InitializeComponent();
    }
}
