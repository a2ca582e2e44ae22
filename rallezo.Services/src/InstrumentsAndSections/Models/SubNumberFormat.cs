/*
 * Turns a player's sub number into a label in a chosen style, with a separator in front. The
 * format is an immutable record, and Default uses the default style with an empty separator.
 */
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Conversion;
using rallezo.Infrastructure.Extensions;

namespace rallezo.Services.InstrumentsAndSections.Models;

/// <summary>
/// How the sub number a player is written with is drawn. <see cref="Style"/> is usually how it
/// was written — the number written is the number read — but forcing a style draws the sub
/// number a consistent way across the project.
/// </summary>
public sealed record SubNumberFormat(SubNumberStyle Style = SubNumberStyle.SubNumberLetters, string Separator = "", bool Overdubs = false, bool InPartName = false)
{
    public static SubNumberFormat Default { get; } = new();

    /// <summary>How a sub number is displayed, including the separator from whatever preceded it. Sub numbers below 1 display nothing.</summary>
    public string Format(int subNumber)
    {
        // Zero and negative numbers yield an empty string with no separator, so an unnumbered
        // player adds nothing to its name.
        if (subNumber < 1) return "";

        // Default and any other unlisted style fall through to the lowercase letter form.
        // Lowercase Roman numerals are made by lowering what Roman.ToRoman returns.
        var label = Style switch
        {
            SubNumberStyle.Numeral => subNumber.ToString(),
            SubNumberStyle.UppercaseLetter => subNumber.ToLetter().ToUpperInvariant(),
            SubNumberStyle.RomanNumeral => Roman.ToRoman(subNumber).ToLowerInvariant(),
            SubNumberStyle.UppercaseRomanNumeral => Roman.ToRoman(subNumber),
            _ => subNumber.ToLetter()
        };

        // The separator appears only with a label. With Separator " " and Numeral style, 2 becomes
        // " 2".
        return Separator + label;
    }
}
