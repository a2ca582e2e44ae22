/*
 * Parses a typed player count from text, accepting only unsigned digits up to 999.
 */
using System.Globalization;

namespace rallezo.Services.InstrumentationParsing.Model;

/// <summary>Reads a typed player count: plain digits, at most <see cref="Max"/>.</summary>
public static class ShorthandCount
{
	public const int Max = 999;

	public static bool TryParse(string text, out int count)
	{
		// NumberStyles.None rejects signs and separators: " 12 " parses as 12 after Trim, while
		// "+3", "1,000" and null fail.
		if (int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out count) && count <= Max)
			return true;

		// Reset because a value above Max has already been written to count.
		count = 0;
		return false;
	}

	public static int? Read(string text) => TryParse(text, out var count) ? count : null;
}
