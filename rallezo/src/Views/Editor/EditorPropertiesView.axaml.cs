/*
 * Hosts the properties panel markup as a view typed to EditorViewModel, which its compiled
 * bindings use.
 */
using rallezo.ViewModels.Editor;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Editor
{
    public partial class EditorPropertiesView : ReactiveUserControl<EditorViewModel>
    {
        public EditorPropertiesView()
        {
            InitializeComponent(true);
        }
    }
}
