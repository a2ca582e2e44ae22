/*
 * Maps print types to translation-key strings and flags the layouts that put two pages on one
 * sheet.
 */
namespace rallezo.Domain.Entities;


public static class PrintTypeExtensions
{
    /// <summary>
    /// A null print type yields "None", the same as an unlisted value.
    /// </summary>
    public static string ToTranslationKey(this PrintType? printType) =>
        printType.HasValue ? printType.Value.ToTranslationKey() : "None";

    public static string ToTranslationKey(this PrintType printType) =>
        printType switch
        {
            PrintType.SingleSided => "SingleSided",
            PrintType.DoubleSidedLongEdge => "DoubleSidedLongEdge",
            PrintType.DoubleSidedShortEdge => "DoubleSidedShortEdge",
            PrintType.Booklet => "Booklet",
            PrintType.Accordion => "Accordion",
            PrintType.TwoUp => "TwoUp",
            _ => "None"
        };

    /// <summary>
    /// True only for TwoUp and Booklet.
    /// </summary>
    public static bool IsTwoPagesPerSheet(this PrintType printType) => printType == PrintType.TwoUp || printType == PrintType.Booklet;
}
