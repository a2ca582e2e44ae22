/*
 * Code-behind whose typed base binds this canvas view to a PartNumbersCanvasObject view model.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class PartNumbersCanvasObjectView : ReactiveUserControl<PartNumbersCanvasObject>
{
    public PartNumbersCanvasObjectView()
    {
        // Loads the markup, which builds the bound selection frame and text block.
        InitializeComponent();
    }
}
