/*
 * Properties view typed to a FreeformLineCanvasObject view model, with all controls and bindings
 * declared in markup.
 */
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.Properties;

public partial class FreeformLinePropertiesView : ReactiveUserControl<FreeformLineCanvasObject>
{
    public FreeformLinePropertiesView()
    {
        // Builds the markup controls, which bind once a data context is assigned.
        InitializeComponent();
    }
}
