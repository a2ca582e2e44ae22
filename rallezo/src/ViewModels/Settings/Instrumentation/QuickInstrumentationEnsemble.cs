/*
 * Holds an ensemble's Text Notation flag and its live sections, and renders a short per-section
 * roster summary. Summarise turns the structure's allocations into a map from section id to player
 * count. It then walks the ensemble's own Sections, so the summary follows their order and leaves
 * out allocations for sections not in that list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.ViewModels.Settings.Instrumentation;

/// <summary>The ensemble whose instrumentation is being edited — its Text Notation flag and live sections.</summary>
public sealed record QuickInstrumentationEnsemble(
    bool HasTextNotation,
    IReadOnlyList<SectionModel> Sections)
{
    /// <summary>An ensemble that cannot be found.</summary>
    public static QuickInstrumentationEnsemble Unknown { get; } =
        new(false, System.Array.Empty<SectionModel>());

    /// <summary>
    ///     The current roster of <paramref name="structure"/>, given per section as its abbreviation and player count.
    ///     Empty when there is no structure or no live section was played.
    /// </summary>
    public string Summarise(Services.InstrumentationParsing.Model.Instrumentation? structure, CultureInfo culture)
    {
        // A missing roster gives an empty summary rather than an error.
        if (structure is null)
            return string.Empty;

        // Only allocations with players count. When one section id appears more than once, the
        // first allocation's count wins; for example, counts 2 then 3 for the same section give 2.
        Dictionary<System.Guid, int> counts = structure.Sections
            .Where(s => s.PlayerCount > 0)
            .GroupBy(s => s.SectionId)
            .ToDictionary(g => g.Key, g => g.First().PlayerCount);

        // Order comes from Sections, not from the structure: sections A and B with counts 4 and 2
        // give "A 4 · B 2", and a section with no entry in counts is skipped.
        return string.Join(" · ", Sections.Where(s => counts.ContainsKey(s.Id))
            .Select(s => $"{s.GetAbbreviation(culture).Name} {counts[s.Id]}"));
    }
}
