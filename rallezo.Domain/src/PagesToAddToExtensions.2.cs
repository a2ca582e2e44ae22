/*
 * Decides whether a canvas object's page rule shows it on a given page.
 */
using rallezo.Infrastructure.Extensions;
using rallezo.Infrastructure.Helpers;

namespace rallezo.Domain.Entities;

public static class PagesToAddToExtensions
{
    /// <summary>
    /// pageNumber is one-based here: FirstPage matches 1 and LastPage matches numPages. Only
    /// CurrentPage looks at pageRange, and None or any unlisted value gives false.
    /// </summary>
    public static bool IsVisibleOnPage(this PagesToAddTo pagesToAddTo, string pageRange, int pageNumber, int numPages) =>
        pagesToAddTo switch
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
