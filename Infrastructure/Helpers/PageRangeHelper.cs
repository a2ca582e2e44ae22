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

		foreach (var item in pageRange.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			var dash = item.IndexOf('-');
			if (dash < 0)
			{
				if (int.TryParse(item, out var single) && single == pageNumber)
				{
					return true;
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

			if (pageNumber >= from && pageNumber <= to)
			{
				return true;
			}
		}

		return false;
	}
}
