/*
 * Turns chosen 0-based split points into ordered, 1-based inclusive page ranges, and formats
 * ranges as a comma-separated list.
 */
using System.Collections.Generic;
using System.Linq;

namespace rallezo.Services.Pdf;

/// <summary>
/// Divides a document into page ranges: from each page chosen to start a new file,
/// to the page just before the next one.
/// </summary>
public static class SplitRanges
{
    /// <summary>
    /// The 1-based page ranges, in order. Start indices are 0-based; the first page always starts
    /// a range, and indices that are 0, out of range or repeated are ignored.
    /// </summary>
    public static List<(int First, int Last)> For(IEnumerable<int> startPageIndices, int totalPages)
    {
        // With no pages there are no ranges, whatever the start indices are.
        if (totalPages <= 0)
        {
            return [];
        }

        // Index 0 is filtered out because page 1 always comes first. The rest are deduplicated,
        // sorted and made 1-based.
        List<int> starts = [1, .. startPageIndices
            .Where(i => i > 0 && i < totalPages)
            .Distinct()
            .Order()
            .Select(i => i + 1)];

        // Example: starts {3, 1} over 6 pages become [1, 2, 4], giving (1,1), (2,3) and (4,6).
        // Each range ends just before the next start, and the last ends at totalPages.
        return starts
            .Select((first, k) => (first, k + 1 < starts.Count ? starts[k + 1] - 1 : totalPages))
            .ToList();
    }

    /// <summary>The page ranges as text: just the page number when a range has only one.</summary>
    public static string Describe(IEnumerable<(int First, int Last)> ranges) => string.Join(", ", ranges.Select(r =>
        r.First == r.Last ? $"{r.First}" : $"{r.First}–{r.Last}"));
}
