/*
 * Code-behind for a control typed to EditSectionViewModel; it only loads its markup.
 */
using rallezo.ViewModels.Settings.Section;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Section
{
    public partial class EditSectionView : ReactiveUserControl<EditSectionViewModel>
    {
        public EditSectionView()
        {
            // Loads the markup templates; without it the resources are never created.
            InitializeComponent();
        }
    }
}
