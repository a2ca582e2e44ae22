/*
 * Empty code-behind for the left fold-out spread view; its base class supplies all behavior.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Pagination.PageSpreads;

namespace rallezo.Views.Pagination.PageSpreads;

/// <summary>
/// The ReactiveUserControl base gives this view a ViewModel property typed as
/// TwoPageSpreadWithLeftFoldOut.
/// </summary>
public partial class TwoPageSpreadWithLeftFoldOutView : ReactiveUserControl<TwoPageSpreadWithLeftFoldOut>
{
}
