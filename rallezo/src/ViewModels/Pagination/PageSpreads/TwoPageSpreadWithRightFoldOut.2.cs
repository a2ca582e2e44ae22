/*
 * Two-page spread extended with one right fold-out page thumbnail, a change-notifying property
 * alongside the base left and right pages.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace rallezo.ViewModels.Pagination.PageSpreads;

public partial class TwoPageSpreadWithRightFoldOut(
    PageThumbnailViewModelWithOverlays leftPage,
    PageThumbnailViewModelWithOverlays rightPage,
    PageThumbnailViewModelWithOverlays rightFoldOutPage
)
    : TwoPageSpread(leftPage, rightPage) {
    [Reactive] private PageThumbnailViewModelWithOverlays _rightFoldOutPage = rightFoldOutPage;
}
