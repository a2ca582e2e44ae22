/*
 * Code-behind that loads the page-picking markup, typed to ChoosePdfPagesViewModel.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Pagination;

namespace rallezo.Views.Pagination;

public partial class ChoosePdfPagesView : ReactiveUserControl<ChoosePdfPagesViewModel>
{
    public ChoosePdfPagesView()
    {
        // Builds the controls declared in the markup.
        InitializeComponent();
    }
}
