/*
 * Shows the section-editing layout as a ReactiveUI view typed to EditSectionViewModel.
 */
using rallezo.ViewModels.Settings.Section;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Section;

public partial class EditSectionView  : ReactiveUserControl<EditSectionViewModel>
{
    public EditSectionView()
    {
        // Builds the controls declared in the matching XAML layout.
        InitializeComponent();
    }
}
