/*
 * Code-behind for the work details canvas view, typed to its WorkDetailsCanvasObject view model.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class WorkDetailsCanvasObjectView : ReactiveUserControl<WorkDetailsCanvasObject>
{
    public WorkDetailsCanvasObjectView()
    {
        // Loads the paired markup; without this call the control has no content or bindings.
        InitializeComponent();
    }
}
