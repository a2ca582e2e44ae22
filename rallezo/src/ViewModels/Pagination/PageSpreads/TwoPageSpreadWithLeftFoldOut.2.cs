/*
 * Two-page spread extended with one left fold-out page thumbnail, a change-notifying property
 * alongside the base left and right pages.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace rallezo.ViewModels.Pagination.PageSpreads;

public partial class TwoPageSpreadWithLeftFoldOut(
    PageThumbnailViewModelWithOverlays leftPage,
    PageThumbnailViewModelWithOverlays rightPage,
    PageThumbnailViewModelWithOverlays leftFoldOutPage
)
    : TwoPageSpread(leftPage, rightPage) {
    [Reactive] private PageThumbnailViewModelWithOverlays _leftFoldOutPage = leftFoldOutPage;
}
