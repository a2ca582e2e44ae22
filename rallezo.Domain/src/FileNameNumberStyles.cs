/*
 * Turns a number into file-name text in one of four styles.
 */
using rallezo.Infrastructure.Extensions;

namespace rallezo.Domain.Entities;

public enum FileNameNumberStyle
{
    Number,
    NumberWithZeroPadding,
    Letters,
    LettersWithZContinuing
}

public static class FileNameNumberStyleExtensions
{
    /// <summary>
    /// Number gives plain digits (7 → "7"), while padding gives at least two digits (7 → "07", 123
    /// → "123"). The letter styles defer to ToLetter and ToLetterZContinuing, and unknown values
    /// fall back to two-digit padding.
    /// </summary>
    public static string ToNumberString(this FileNameNumberStyle style, int number) =>
        style switch
        {
            FileNameNumberStyle.Number => number.ToString("#0"),
            FileNameNumberStyle.NumberWithZeroPadding => number.ToString("00"),
            FileNameNumberStyle.Letters => number.ToLetter(),
            FileNameNumberStyle.LettersWithZContinuing => number.ToLetterZContinuing(),
            _ => number.ToString("00")
        };
}
