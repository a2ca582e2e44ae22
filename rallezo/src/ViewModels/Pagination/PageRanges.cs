/*
 * Groups one-based page numbers into runs of consecutive numbers, for the pages summary.
 */
using System.Collections.Generic;
using System.Linq;
using rallezo.Infrastructure.Helpers;

namespace rallezo.ViewModels.Pagination;

public static class PageRanges
{
    /// <summary>
    /// The runs of consecutive numbers, in ascending order without repeats: 1, 2, 3 and 5 give
    /// (1, 3) and (5, 5).
    /// </summary>
    public static IReadOnlyList<(int From, int To)> Runs(IEnumerable<int> pageNumbers)
    {
        var runs = new List<(int From, int To)>();
        foreach (var number in pageNumbers.Distinct().Order())
        {
            if (runs.Count > 0 && runs[^1].To == number - 1)
                runs[^1] = (runs[^1].From, number);
            else
                runs.Add((number, number));
        }
        return runs;
    }

    /// <summary>The numbers as range text: 1, 2, 3 and 5 give "1-3,5".</summary>
    public static string Describe(IEnumerable<int> pageNumbers) =>
        PageRangeHelper.GetPageRangeStringFromPageNumbers(pageNumbers);
}
