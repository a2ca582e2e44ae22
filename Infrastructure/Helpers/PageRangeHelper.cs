namespace rallezo.Infrastructure.Helpers;

/// <summary>
/// Reads page ranges written as one-based text, such as "1-3, 5, 8-".
/// </summary>
public static class PageRangeHelper
{
	/// <summary>
	/// Whether a one-based page number falls in the range text. Items are separated by commas; an
	/// item is a page ("5"), a span ("2-4"), a span to the last page ("8-") or from the first page
	/// ("-3"). Items that are not numbers are skipped.
	/// </summary>
	public static bool IsPageNumberInPageRange(int pageNumber, string pageRange, int numPages)
	{
		if (string.IsNullOrWhiteSpace(pageRange) || pageNumber < 1 || pageNumber > numPages)
		{
			return false;
		}

		return Items(pageRange, numPages).Any(item => pageNumber >= item.From && pageNumber <= item.To);
	}

	/// <summary>
	/// The range text for zero-based page indices: indices 0, 1, 2 and 4 give "1-3,5". Indices are
	/// sorted and repeats dropped.
	/// </summary>
	public static string GetPageRangeFromPageIndices(IEnumerable<int> pageIndices) =>
		GetPageRangeStringFromPageNumbers(pageIndices.Select(index => index + 1));

	/// <summary>
	/// The range text for one-based page numbers: 1, 2, 3 and 5 give "1-3,5".
	/// </summary>
	public static string GetPageRangeStringFromPageNumbers(IEnumerable<int> pageNumbers)
	{
		var items = new List<string>();
		int? from = null, to = null;
		foreach (var number in pageNumbers.Distinct().Order())
		{
			if (to == number - 1)
			{
				to = number;
				continue;
			}

			if (from is not null)
			{
				items.Add(from == to ? $"{from}" : $"{from}-{to}");
			}

			from = to = number;
		}

		if (from is not null)
		{
			items.Add(from == to ? $"{from}" : $"{from}-{to}");
		}

		return string.Join(",", items);
	}

	/// <summary>
	/// The one-based page numbers the range text names, in ascending order without repeats, read as
	/// <see cref="IsPageNumberInPageRange"/> reads it. With <paramref name="numPages"/> above 0,
	/// numbers past the last page are dropped and an open span runs to the last page; with 0 the
	/// page count is unknown, so an open span names only its given end. Empty text names no page,
	/// or every page when <paramref name="allPagesWhenEmpty"/> is set.
	/// </summary>
	public static IEnumerable<int> GetPageNumbersFromPageRangeString(string? pageRange, int numPages = 0, bool allPagesWhenEmpty = false)
	{
		if (string.IsNullOrWhiteSpace(pageRange))
		{
			return allPagesWhenEmpty && numPages > 0 ? Enumerable.Range(1, numPages) : [];
		}

		var numbers = new SortedSet<int>();
		foreach (var (from, givenTo, openEnd) in Items(pageRange, numPages))
		{
			var to = openEnd && numPages <= 0 ? from : givenTo;
			var last = numPages > 0 ? Math.Min(Math.Max(from, to), numPages) : Math.Max(from, to);
			for (var number = Math.Max(Math.Min(from, to), 1); number <= last; number++)
			{
				numbers.Add(number);
			}
		}

		return numbers.Where(number => number >= 1 && (numPages <= 0 || number <= numPages)).ToList();
	}

	/// <summary>
	/// The zero-based page indices the range text names; see
	/// <see cref="GetPageNumbersFromPageRangeString"/>.
	/// </summary>
	public static IEnumerable<int> GetPageIndicesFromPageRangeString(string? pageRange, int numPages = 0, bool allPagesWhenEmpty = false) =>
		GetPageNumbersFromPageRangeString(pageRange, numPages, allPagesWhenEmpty).Select(number => number - 1).ToList();

	/// <summary>
	/// Each item's first and last page and whether its end was left open: a page ("5") is 5 to 5, a
	/// span without a start begins at 1 and one without an end runs to <paramref name="numPages"/>.
	/// Items that are not numbers are skipped.
	/// </summary>
	private static IEnumerable<(int From, int To, bool OpenEnd)> Items(string pageRange, int numPages)
	{
		foreach (var item in pageRange.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var dash = item.IndexOf('-');
			if (dash < 0)
			{
				if (int.TryParse(item, out var single))
				{
					yield return (single, single, false);
				}

				continue;
			}

			var fromText = item[..dash].Trim();
			var toText = item[(dash + 1)..].Trim();
			int from = 1, to = numPages;
			if ((fromText.Length > 0 && !int.TryParse(fromText, out from)) ||
				(toText.Length > 0 && !int.TryParse(toText, out to)))
			{
				continue;
			}

			yield return (from, to, toText.Length == 0);
		}
	}
}
