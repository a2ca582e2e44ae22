/*
 * Reactive Avalonia control typed to its page-size view model.
 */
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination;

public partial class ChooseImagePageSizeView : ReactiveUserControl<ViewModels.Pagination.ChooseImagePageSizeViewModel>
{
    public ChooseImagePageSizeView()
    {
        // Loads the control's markup before any element is used.
        InitializeComponent();
    }
}
