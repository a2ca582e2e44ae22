/*
 * Converts between separate bold and italic flags and a single FontStyle value, in both
 * directions.
 */
namespace rallezo.Domain.Entities;

/// <summary>
/// Extension methods for <see cref="FontStyle"/>.
/// </summary>
public static class FontStyleExtensions
{
	public static FontStyle FromBooleans(bool isBold, bool isItalic)
	{
		// The combined case is tested first, so bold plus italic gives Bold_Italic, not Bold.
		// IsBold and IsItalic both read Bold_Italic as true, so the four values round-trip.
		if (isBold && isItalic)
		{
			return FontStyle.Bold_Italic;
		}

		if (isBold)
		{
			return FontStyle.Bold;
		}

		if (isItalic)
		{
			return FontStyle.Italic;
		}

		return FontStyle.Regular;
	}

	/// <summary>
	/// Determines whether the font style includes italic formatting.
	/// </summary>
	public static bool IsItalic(this FontStyle style) => style is FontStyle.Italic or FontStyle.Bold_Italic;

	/// <summary>
	/// Determines whether the font style includes bold formatting.
	/// </summary>
	public static bool IsBold(this FontStyle style) => style is FontStyle.Bold or FontStyle.Bold_Italic;
}
