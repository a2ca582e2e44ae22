/*
 * Reactive Avalonia user control typed to the PartInstrumentsCanvasObject view model, with its
 * layout declared in paired XAML.
 */
using Avalonia.Controls;
using rallezo.Behaviors;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class PartInstrumentsCanvasObjectView : ReactiveUserControl<PartInstrumentsCanvasObject>
{
    public PartInstrumentsCanvasObjectView()
    {
        // Builds the controls declared in that XAML.
        InitializeComponent();
    }
}
