/*
 * Code-behind that only loads the panel's markup, whose bindings to FreeformCanvasObject do all
 * the work.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.Properties;

public partial class FreeformPropertiesView : ReactiveUserControl<FreeformCanvasObject>
{
    public FreeformPropertiesView()
    {
        // Builds the tabs and bindings from the markup; without this call the panel stays empty.
        this.InitializeComponent();
    }
}
