/*
 * Avalonia code-behind for a view typed to a FreeformCanvasObject view model; it only loads its
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class FreeformCanvasObjectView : ReactiveUserControl<FreeformCanvasObject>
{
    public FreeformCanvasObjectView()
    {
        // Loads the paired AXAML layout, so controls from the markup exist only after this call.
        InitializeComponent();
    }
}
