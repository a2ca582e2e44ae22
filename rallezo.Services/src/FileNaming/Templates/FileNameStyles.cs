/*
 * Restyles token values by splitting them into words, stripping dropped characters and joining
 * them again. Only humpcase passes words through Capitalise. Snakecase and hypencase keep each
 * word's casing as written.
 */
using System;
using System.Linq;
using rallezo.Domain.Entities;

namespace rallezo.Services.FileNaming.Templates;

public static class FileNameStyles
{
    /// <summary>Characters removed from each word of a styled value: apostrophes and the full stop.</summary>
    private static readonly char[] Dropped = ['.', '\'', '’'];

    /// <summary>
    /// Converts a value substituted for a token into <paramref name="style"/>.
    /// The value is split into words at white space; apostrophes and the full
    /// stop are removed from each word and words left empty are skipped. The
    /// words are then capitalised and concatenated (humpcase) or joined with
    /// underscores (snakecase) or hyphens (hypencase). Hyphens inside a word
    /// are kept — <c>String-Arrangement</c> keeps its hyphen under every style.
    /// Returns the value unchanged for <see cref="FileNameStyle.FileNameAsEntered"/>
    /// or when <paramref name="value"/> is empty.
    /// </summary>
    public static string Apply(string value, FileNameStyle style)
    {
        if (style == FileNameStyle.FileNameAsEntered || string.IsNullOrEmpty(value))
        {
            return value;
        }

        // A null separator array splits on any white space, and RemoveEmptyEntries drops runs of
        // it. For example, "O'Brien St. John" becomes OBrien, St and John, which gives
        // OBrienStJohn, OBrien_St_John or OBrien-St-John.
        var words = value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                         .Select(word => string.Concat(word.Where(letter => !Dropped.Contains(letter))))
                         .Where(word => word.Length > 0);

        // Style values other than the three listed return the input untouched.
        return style switch
        {
            FileNameStyle.Humpcase => string.Concat(words.Select(Capitalise)),
            FileNameStyle.Snakecase => string.Join('_', words),
            FileNameStyle.Hypencase => string.Join('-', words),
            _ => value
        };
    }

    private static string Capitalise(string word)
    {
        // The length filter above guarantees that word[0] exists. Only the first letter is raised,
        // so "mcDonald" becomes "McDonald" and the rest is not lowered.
        char first = char.ToUpperInvariant(word[0]);
        return first + word[1..];
    }
}
