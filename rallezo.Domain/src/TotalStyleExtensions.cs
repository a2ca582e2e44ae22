/*
 * Builds the printed page-number text. HasTotal decides from the style and the page's position
 * whether the total appears. GetFractionBar then picks the bar from that decision, and the prefix,
 * number, bar and optional total are joined.
 */
namespace rallezo.Domain.Entities;

/// <summary>
/// Extension methods for <see cref="TotalStyle"/> to determine if a given page should display
/// the book total and to build the printed "number/total" text.
/// </summary>
public static class TotalStyleExtensions
{
	/// <summary>
	/// Returns the text to print for a given page, e.g. "2/8" or "2/" or just "2".
	/// </summary>
	/// <param name="totalStyle">The selected total-display mode.</param>
	/// <param name="number">The number of this page within the book.</param>
	/// <param name="total">The total number of pages in the book.</param>
	/// <param name="fractionBarDisplayType">When to show the separating fraction bar.</param>
	/// <param name="prefix">Optional text printed before the number.</param>
	public static string GetNumberText(this TotalStyle totalStyle, int number, int total, FractionBarDisplayType fractionBarDisplayType, string prefix = "")
	{
		// With total 1, page 1 is both first and last, so TotalOnFirst, TotalOnLast and
		// TotalOnFirstAndLast all print "1/1".
		var showTotal = totalStyle.HasTotal(number, total);
		var fraction = fractionBarDisplayType.GetFractionBar(showTotal);
		// With TotalOnLast and total 8, page 8 prints "8/8". Page 3 prints "3/" when the bar is
		// Always, and "3" with any other bar setting.
		var withoutTotal = $"{prefix}{number}{fraction}";
		var withTotal = $"{prefix}{number}{fraction}{total}";

		return showTotal ? withTotal : withoutTotal;
	}

	/// <summary>
	/// Whether a given page shows the book total under this style.
	/// </summary>
	public static bool HasTotal(this TotalStyle totalStyle, int number, int total) => totalStyle switch
	{
		TotalStyle.NumberOnly => false,
		TotalStyle.TotalOnAll => true,
		TotalStyle.TotalOnFirst => number == 1,
		TotalStyle.TotalOnLast => number == total,
		TotalStyle.TotalOnFirstAndLast => number == 1 || number == total,
		_ => false
	};
}
