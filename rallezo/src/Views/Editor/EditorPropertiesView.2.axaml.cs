/*
 * Code-behind for the editor properties panel, a reactive control typed to EditorViewModel.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Editor;

namespace rallezo.Views.Editor;

public partial class EditorPropertiesView : ReactiveUserControl<EditorViewModel>
{
    public EditorPropertiesView()
    {
        InitializeComponent();
    }
}
