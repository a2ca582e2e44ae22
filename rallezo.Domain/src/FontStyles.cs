/*
 * Combines bold and italic flags into one FontStyle and splits it back into them; it also holds
 * the image page size and length unit enums.
 */
namespace rallezo.Domain.Entities;

public enum FontStyle
{
    Regular,
    Italic,
    Bold,
    Bold_Italic
}
public static class FontStyleExtensions
{
    /// <summary>
    /// Both flags true gives Bold_Italic, bold only gives Bold, italic only gives Italic, and
    /// neither gives Regular.
    /// </summary>
    public static FontStyle FromBooleans(bool isBold, bool isItalic) =>
        isBold switch
        {
            true when isItalic => FontStyle.Bold_Italic,
            true => FontStyle.Bold,
            _ => isItalic ? FontStyle.Italic : FontStyle.Regular
        };

    /// <summary>
    /// Bold_Italic returns true from both IsItalic and IsBold.
    /// </summary>
    public static bool IsItalic(this FontStyle style) =>
        style == FontStyle.Italic || style == FontStyle.Bold_Italic;

    public static bool IsBold(this FontStyle style) =>
        style == FontStyle.Bold || style == FontStyle.Bold_Italic;
}

public enum ImagePageSize
{
    FitToPage,
    OriginalSize
}

public enum LengthUnit
{
    cm, mm, inch
}
