/*
 * Decides whether a page element appears on a given one-based page. Each PagesToAddTo choice maps
 * to a parity test, a first-page test, a last-page test, or a page-range test through
 * PageRangeHelper.
 */
using rallezo.Infrastructure.Extensions;
using rallezo.Infrastructure.Helpers;

namespace rallezo.Domain.Entities;

/// <summary>
/// Extension methods for <see cref="PagesToAddTo"/> to determine element visibility on specific pages.
/// </summary>
public static class PagesToAddToExtensions
{
	/// <summary>
	/// Determines whether an element with this <see cref="PagesToAddTo"/> setting should be shown on a specific page.
	/// </summary>
	/// <param name="pagesToAddTo">The page selection setting for the element.</param>
	/// <param name="pageRange">The page range (e.g., "1-10") for <see cref="PagesToAddTo.CurrentPage"/> checks.</param>
	/// <param name="pageNumber">The current page number (1-based).</param>
	/// <param name="numPages">The total number of pages in the document.</param>
	/// <returns>True if the element should be visible on this page; false otherwise.</returns>
	public static bool IsVisibleOnPage(this PagesToAddTo pagesToAddTo, string pageRange, int pageNumber, int numPages)
	{
		// Parity is tested on the one-based page number itself, not on an index. pageRange is read
		// only for CurrentPage. With numPages 1, page 1 is both FirstPage and LastPage. Unlisted
		// values give false.
		return pagesToAddTo switch
		{
			PagesToAddTo.AllPages => true,
			PagesToAddTo.OddPages => pageNumber.IsOdd(),
			PagesToAddTo.EvenPages => pageNumber.IsEven(),
			PagesToAddTo.FirstPage => pageNumber == 1,
			PagesToAddTo.LastPage => pageNumber == numPages,
			PagesToAddTo.CurrentPage => PageRangeHelper.IsPageNumberInPageRange(pageNumber, pageRange, numPages),
			_ => false
		};
	}
}
