/*
 * Turns a designation and a section text into display text through a lookup the caller supplies.
 * The lookup is keyed by Key, so an abbreviated form gets its own entry ending in "Abbreviation".
 * Untranslated has no lookup and writes the designation name, a space and the section text.
 */
using System.Globalization;

namespace rallezo.Services.InstrumentationParsing.Model;

/// <summary>
/// The language's text for each part designation, looked up by
/// <see cref="Key"/> and filled with the section text (<i>{0}</i>) and
/// the same text with its initial lower-cased (<i>{1}</i>).
/// <see cref="Untranslated"/> writes the designation before the section
/// text.
/// </summary>
public sealed class PartDesignationPatterns
{
    public static PartDesignationPatterns Untranslated { get; } = new();

    /// <summary>
    /// Null only in Untranslated. The lookup may itself return null, and Format passes that null
    /// on.
    /// </summary>
    private readonly Func<string, string[], string?>? _format;

    public PartDesignationPatterns(Func<string, string[], string?> format)
    {
        _format = format;
    }

    private PartDesignationPatterns()
    {
    }

    public static string Key(PartDesignation designation, bool abbreviated) =>
        $"PartDesignation{designation}{(abbreviated ? "Abbreviation" : "")}";

    /// <summary>
    /// The designation written with the section text, in the language's
    /// pattern for it, as written or abbreviated.
    /// </summary>
    public string? Format(PartDesignation designation, string sectionText, bool abbreviated, CultureInfo culture)
    {
        if (_format == null)
        {
            return $"{designation} {sectionText}";
        }

        // An empty text stays empty so that [0] is never read. "Violins" gives "violins" as
        // argument {1}, while {0} stays "Violins".
        var before = sectionText.Length == 0
            ? sectionText
            : char.ToLower(sectionText[0], culture) + sectionText[1..];
        return _format(Key(designation, abbreviated), new[] { sectionText, before });
    }
}
