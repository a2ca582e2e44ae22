/*
 * Code-behind for a reactive properties panel typed to a MarkedRangeCanvasObject view model.
 */
using Avalonia.Controls;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.Properties;

public partial class MarkedRangeMarkersView : ReactiveUserControl<MarkedRangeCanvasObject>
{
    public MarkedRangeMarkersView()
    {
        // Loads the markup; the named controls are set only after this call.
        InitializeComponent();
    }
}
