namespace rallezo.Infrastructure.Sorting;

/// <summary>
/// Orders text the way people read numbered names: runs of digits compare by their value, so
/// "Violin 2" comes before "Violin 10"; the other text compares in the current culture, ignoring
/// case.
/// </summary>
internal sealed class AlphaNumericComparer : IComparer<string?>
{
	public static AlphaNumericComparer Instance { get; } = new();

	public int Compare(string? x, string? y)
	{
		if (ReferenceEquals(x, y)) return 0;
		if (x is null) return -1;
		if (y is null) return 1;

		int i = 0, j = 0;
		while (i < x.Length && j < y.Length)
		{
			var xDigits = char.IsAsciiDigit(x[i]);
			var yDigits = char.IsAsciiDigit(y[j]);
			var xRun = Run(x, i, xDigits);
			var yRun = Run(y, j, yDigits);

			int result;
			if (xDigits && yDigits)
			{
				var xNumber = xRun.TrimStart('0');
				var yNumber = yRun.TrimStart('0');
				result = xNumber.Length != yNumber.Length
					? xNumber.Length.CompareTo(yNumber.Length)
					: string.CompareOrdinal(xNumber, yNumber);
				// Equal values with more leading zeros come later: "2" before "02".
				if (result == 0) result = xRun.Length.CompareTo(yRun.Length);
			}
			else
			{
				result = string.Compare(xRun, yRun, StringComparison.CurrentCultureIgnoreCase);
			}

			if (result != 0) return result;
			i += xRun.Length;
			j += yRun.Length;
		}

		return (x.Length - i).CompareTo(y.Length - j);
	}

	private static string Run(string text, int start, bool digits)
	{
		var end = start;
		while (end < text.Length && char.IsAsciiDigit(text[end]) == digits) end++;
		return text[start..end];
	}
}
