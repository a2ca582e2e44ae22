/*
 * Panel whose view model is a TextCanvasObject; every control and binding is declared in the
 * paired markup.
 */
using Avalonia;
using Avalonia.Interactivity;
using ReactiveUI.Avalonia;
using rallezo.ViewModels;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI;

namespace rallezo.Views.Editor.Properties;

public partial class TextFormattingView : ReactiveUserControl<TextCanvasObject>
{
    public TextFormattingView()
    {
        // Loads the markup's controls, without which the panel stays empty.
        InitializeComponent();
    }
}
