/*
 * Reactive user control, typed to its view model, whose constructor just loads its markup.
 */
using rallezo.ViewModels.Pagination;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination;

public partial class ChoosePdfPagesView : ReactiveUserControl<ChoosePdfPagesViewModel>
{
    public ChoosePdfPagesView()
    {
        InitializeComponent();
    }
}
