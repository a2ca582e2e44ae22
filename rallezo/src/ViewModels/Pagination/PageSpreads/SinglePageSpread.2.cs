/*
 * Spread holding a single page thumbnail, exposed as a change-notifying Page property generated
 * from the field.
 */
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace rallezo.ViewModels.Pagination.PageSpreads;

public partial class SinglePageSpread(PageThumbnailViewModelWithOverlays page) : ReactiveObject, IPageSpread {
    [Reactive] private PageThumbnailViewModelWithOverlays _page = page;
}
