/*
 * Avalonia view showing a PartNumbersCanvasObject, which ReactiveUserControl exposes as a typed
 * ViewModel.
 */
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class PartNumbersCanvasObjectView : ReactiveUserControl<PartNumbersCanvasObject>
{
    public PartNumbersCanvasObjectView()
    {
        // Loads the matching XAML markup into this control.
        InitializeComponent();
    }
}
