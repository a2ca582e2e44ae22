/*
 * Turns a Pages choice into zero-based page indices.
 */
using System.Collections.Generic;
using System.Linq;

namespace rallezo.Domain.Entities;

public static class PagesExtensions
{
	public static IEnumerable<int> GetPageIndicesToProcess(this Pages pagesType, int numPages, int pageIndex = 0)
	{
		// Indices are zero-based, so OddPages keeps even indices (0 is page 1), EvenPages keeps
		// the odd ones, and unlisted values give none.
		return pagesType switch
		{
			Pages.AllPages => Enumerable.Range(0, numPages),
			Pages.CurrentPage => new[] { pageIndex },
			Pages.OddPages => Enumerable.Range(0, numPages).Where(i => i % 2 == 0),
			Pages.EvenPages => Enumerable.Range(0, numPages).Where(i => i % 2 != 0),
			_ => Array.Empty<int>()
		};
	}
}
