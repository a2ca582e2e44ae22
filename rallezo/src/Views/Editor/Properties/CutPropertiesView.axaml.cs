/*
 * Code-behind for a properties panel whose ViewModel is typed as CutCanvasObject.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.Properties;

public partial class CutPropertiesView : ReactiveUserControl<CutCanvasObject>
{
    public CutPropertiesView()
    {
        // Loads the paired markup; without this call the panel stays empty.
        InitializeComponent();
    }
}
