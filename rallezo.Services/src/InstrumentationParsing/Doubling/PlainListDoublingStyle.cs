/*
 * Reads and writes a flat player list with one entry per player, split on a configurable
 * separator, with no gap, sub-number or combine syntax; an empty entry becomes the section default
 * player.
 */
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Doubling;

/// <summary>
/// The plain notation: one instrument (or abbreviation) per player, joined
/// by a separator; an empty entry is a section default player.
/// </summary>
public sealed class PlainListDoublingStyle : IDoublingStyle
{
    private readonly string _separator;

    /// <param name="separator">The player separator.</param>
    public PlainListDoublingStyle(string separator = ",")
    {
        _separator = separator;
    }

    public IReadOnlyList<PlayerSpec> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<PlayerSpec>();
        // Entries are trimmed before the empty test, so "Fl, ,Cl" gives three players, the middle
        // one a section default.
        return text.Split(_separator)
            .Select(part => part.Trim())
            .Select(entry => entry.Length == 0
                ? PlayerSpec.SectionDefault
                : new PlayerSpec(new[] { InstrumentRef.Abbreviation(entry) }))
            .ToArray();
    }

    /// <summary>One player per entry, so "Fl, ,Cl" counts 3.</summary>
    public int CountPlayers(string text) => Parse(text).Count;

    public string Format(IReadOnlyList<PlayerSpec> players) =>
        string.Join(_separator, players.Select(p => string.Join("/", p.Instruments.Select(i => i.Text))));
}
