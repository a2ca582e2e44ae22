/*
 * Reactive user control that shows a TextCanvasObject view model, with its layout declared in
 * XAML.
 */
using Avalonia.Media;
using Avalonia.Xaml.Interactivity;
using rallezo.Behaviors;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor.CanvasObjects;

public partial class TextCanvasObjectView : ReactiveUserControl<TextCanvasObject>
{
    public TextCanvasObjectView()
    {
        // Builds the control tree from the paired XAML markup.
        InitializeComponent();
    }
}
