using ReactiveUI.Avalonia;
using rallezo.ViewModels.Pagination.PageSpreads;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadWithRightFoldOutView
    : ReactiveUserControl<TwoPageSpreadWithRightFoldOut>
{
}
