/*
 * Shows a WorkDetailsCanvasObject view model through the paired markup's layout.
 */
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Validation.Extensions;

namespace rallezo.Views.Editor.Properties;

public partial class WorkDetailsCanvasPropertiesView : ReactiveUserControl<WorkDetailsCanvasObject>
{
    public WorkDetailsCanvasPropertiesView()
    {
        // Builds the controls from the markup; without this call the panel stays empty.
        InitializeComponent();
    }
}
