/*
 * Formats a number for a file name in one of four styles.
 */
using rallezo.Infrastructure.Extensions;

namespace rallezo.Domain.Entities;

/// <summary>
/// Renders a number with the given file-name numbering style.
/// </summary>
public static class FileNameNumberStyleExtensions
{
	public static string ToNumberString(this FileNameNumberStyle style, int number)
	{
		// "#0" prints 7 as "7", while "00" pads it to "07" but leaves 123 as "123". Unlisted
		// styles fall back to padding.
		return style switch
		{
			FileNameNumberStyle.Number => number.ToString("#0"),
			FileNameNumberStyle.NumberWithZeroPadding => number.ToString("00"),
			FileNameNumberStyle.Letters => number.ToLetter(),
			FileNameNumberStyle.LettersWithZContinuing => number.ToLetterZContinuing(),
			_ => number.ToString("00"),
		};
	}
}
