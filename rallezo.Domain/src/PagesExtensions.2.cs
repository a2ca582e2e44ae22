/*
 * Maps a page selection to zero-based page indices.
 */
namespace rallezo.Domain.Entities;

public static class PagesExtensions
{
    /// <summary>
    /// Indices are zero-based, so OddPages keeps the even indices; for 5 pages it yields 0, 2, 4.
    /// CurrentPage ignores numPages.
    /// </summary>
    public static IEnumerable<int> GetPageIndicesToProcess(this Pages pagesType, int numPages, int pageIndex = 0) =>
        pagesType switch
        {
            Pages.AllPages => Enumerable.Range(0, numPages),
            Pages.CurrentPage => [pageIndex],
            Pages.OddPages => Enumerable.Range(0, numPages).Where(i => i % 2 == 0),
            Pages.EvenPages => Enumerable.Range(0, numPages).Where(i => i % 2 != 0),
            _ => []
        };
}
