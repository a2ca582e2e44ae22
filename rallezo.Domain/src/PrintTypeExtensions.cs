namespace rallezo.Domain.Entities;

/// <summary>
/// Extension methods for <see cref="PrintType"/> to determine printing characteristics.
/// </summary>
public static class PrintTypeExtensions
{
	/// <summary>
	/// Returns the translation-key suffix for a nullable <see cref="PrintType"/> value,
	/// or <c>"None"</c> when the value is absent.
	/// </summary>
	public static string ToTranslationKey(this PrintType? printType) =>
		printType.HasValue ? printType.Value.ToTranslationKey() : "None";

	/// <summary>
	/// Returns the translation-key suffix for a <see cref="PrintType"/> value:
	/// <c>"SingleSided"</c> for <c>PrintType.SingleSided</c>,
	/// <c>"DoubleSidedLongEdge"</c> for <c>PrintType.DoubleSidedLongEdge</c>,
	/// <c>"DoubleSidedShortEdge"</c> for <c>PrintType.DoubleSidedShortEdge</c>,
	/// <c>"Booklet"</c> for <c>PrintType.Booklet</c>,
	/// <c>"Accordion"</c> for <c>PrintType.Accordion</c>,
	/// <c>"TwoUp"</c> for <c>PrintType.TwoUp</c>,
	/// or <c>"None"</c> for any other value.
	/// </summary>
	public static string ToTranslationKey(this PrintType printType) => printType switch
	{
		PrintType.SingleSided => "SingleSided",
		PrintType.DoubleSidedLongEdge => "DoubleSidedLongEdge",
		PrintType.DoubleSidedShortEdge => "DoubleSidedShortEdge",
		PrintType.Booklet => "Booklet",
		PrintType.Accordion => "Accordion",
		PrintType.TwoUp => "TwoUp",
		_ => "None",
	};

	/// <summary>
	/// Returns whether this print type places two pages per sheet.
	/// </summary>
	public static bool IsTwoPagesPerSheet(this PrintType printType) =>
		printType == PrintType.TwoUp || printType == PrintType.Booklet;
}
