/*
 * Defines the Avalonia view for a WorkDetailsCanvasObject view model, and its constructor only
 * loads the control tree from markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Xaml.Interactivity;
using rallezo.Behaviors;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.Controls;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class WorkDetailsCanvasObjectView : ReactiveUserControl<WorkDetailsCanvasObject>
{
    public WorkDetailsCanvasObjectView()
    {
        // Builds the controls from the paired markup, so named controls exist only after this
        // call.
        InitializeComponent();
    }
}
