/*
 * Two-page spread that also carries a left and a right fold-out page thumbnail, each
 * change-notifying. The fold-out availability flags come from the base spread.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace rallezo.ViewModels.Pagination.PageSpreads;

public partial class TwoPageSpreadWithBothFoldOuts(
    PageThumbnailViewModelWithOverlays leftPage,
    PageThumbnailViewModelWithOverlays rightPage,
    PageThumbnailViewModelWithOverlays leftFoldOutPage,
    PageThumbnailViewModelWithOverlays rightFoldOutPage
)
    : TwoPageSpread(leftPage, rightPage) {
    [Reactive] private PageThumbnailViewModelWithOverlays _leftFoldOutPage = leftFoldOutPage;
    [Reactive] private PageThumbnailViewModelWithOverlays _rightFoldOutPage = rightFoldOutPage;
}
