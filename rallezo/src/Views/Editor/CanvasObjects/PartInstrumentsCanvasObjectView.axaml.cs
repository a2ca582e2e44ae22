/*
 * Code-behind for the part-instruments canvas block, typed to its view model; all layout and
 * bindings live in the markup.
 */
using Avalonia;
using Avalonia.Controls;
using rallezo.ViewModels.Editor.CanvasObjects;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class PartInstrumentsCanvasObjectView : ReactiveUI.Avalonia.ReactiveUserControl<PartInstrumentsCanvasObject>
{
    public PartInstrumentsCanvasObjectView()
    {
        // Builds the controls and bindings declared in the paired markup.
        InitializeComponent();
    }
}
