/*
 * Describes a spread of page thumbnails that knows whether it is the last spread. It can take
 * pages from another spread and returns a bool result.
 */
using System.Collections.Generic;
using rallezo.ViewModels.Pagination;

namespace rallezo.ViewModels.Pagination.PageSpreads;

/// <summary>
/// A spread of page thumbnails.
/// </summary>
public interface IPageSpread
{
    IReadOnlyList<PageThumbnailViewModelWithOverlays> Pages { get; }
    bool IsLastSpread { get; }

    /// <summary>
    /// Takes pages from another spread.
    /// </summary>
    /// <param name="spread">Spread to take pages from</param>
    bool TakePagesFrom(IPageSpread spread);
};
