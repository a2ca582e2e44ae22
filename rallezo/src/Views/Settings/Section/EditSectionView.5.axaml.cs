/*
 * Code-behind for a row view typed to EditSectionViewModel; the constructor only loads the XAML
 * layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Section;

namespace rallezo.Views.Settings.Section;

public partial class EditSectionView : ReactiveUserControl<EditSectionViewModel>
{
    public EditSectionView()
    {
        InitializeComponent();
    }
}
