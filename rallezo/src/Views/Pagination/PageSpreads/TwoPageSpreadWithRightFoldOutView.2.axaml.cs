/*
 * Typed view over the TwoPageSpreadWithRightFoldOut view model; the class body adds no logic of
 * its own.
 */
using rallezo.ViewModels.Pagination.PageSpreads;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination.PageSpreads;

public class TwoPageSpreadWithRightFoldOutView : ReactiveUserControl<TwoPageSpreadWithRightFoldOut>
{
}
