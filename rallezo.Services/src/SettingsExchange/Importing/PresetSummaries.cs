/*
 * Builds short player-count summaries of instrumentation presets and checks whether two presets
 * share a structure. ForAsync gathers each local section's display index and English abbreviation,
 * preferring the default one. It then adds sections that only the imported package defines.
 * Describe uses this table to turn a preset's JSON into ordered abbreviation-and-count pairs,
 * while SameStructure needs no table and compares round-tripped JSON.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

// Reduces a preset's instrumentation JSON ({SectionId, PlayerCount}) to a short readable summary
// joined with "·", and compares two presets by their structure.
internal sealed class PresetSummaries
{
    /// <summary>
    /// Keyed by section id: DisplayIndex orders the summary and Abbreviation labels it, empty when
    /// no English name exists.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, (int DisplayIndex, string Abbreviation)> _sections;

    private PresetSummaries(IReadOnlyDictionary<Guid, (int DisplayIndex, string Abbreviation)> sections)
    {
        _sections = sections;
    }

    public static async Task<PresetSummaries> ForAsync(
        ApplicationDbContext context, SettingsPackage package, CancellationToken cancellationToken)
    {
        // For each section the query takes an "en" abbreviation, default first, or null when there
        // is none.
        var local = await context.Sections.AsNoTracking()
            .Select(s => new
            {
                s.Id,
                s.SectionDisplayIndex,
                Abbreviation = s.Abbreviations.Where(a => a.Culture == "en").OrderByDescending(a => a.IsDefault).Select(a => a.Name).FirstOrDefault()
            })
            .ToListAsync(cancellationToken);

        // A null abbreviation becomes an empty string, so that section's entry shows only a space
        // and its count, for example " 2".
        Dictionary<Guid, (int, string)> sections = local.ToDictionary(s => s.Id, s => (s.SectionDisplayIndex, s.Abbreviation ?? ""));

        // A section new in this package has no local abbreviation to show; its own one is enough.
        foreach (SectionDto section in package.Contents.InstrumentLibrary?.Sections ?? [])
        {
            // Local data wins for ids present in both, so the package's values are used only for
            // ids unknown locally.
            if (!sections.ContainsKey(section.Id))
            {
                string? abbreviation = section.Abbreviations
                    .Where(a => a.Culture == "en")
                    .OrderByDescending(a => a.IsDefault)
                    .Select(a => a.Name)
                    .FirstOrDefault();

                sections[section.Id] = (section.SectionDisplayIndex, abbreviation ?? "");
            }
        }

        return new PresetSummaries(sections);
    }

    public string Describe(string json)
    {
        Instrumentation? instrumentation = InstrumentationJson.Deserialize(json);

        // When Deserialize returns null, the summary is empty.
        if (instrumentation is null)
        {
            return "";
        }

        // Entries with zero or fewer players, or with an id missing from the table, are dropped; a
        // repeated id keeps only its first entry's count. For example, {A,2},{B,0},{A,5} with A
        // abbreviated "Vn" gives "Vn 2".
        return string.Join(" · ", instrumentation.Sections
            .Where(s => s.PlayerCount > 0 && _sections.ContainsKey(s.SectionId))
            .GroupBy(s => s.SectionId)
            .Select(g =>
            {
                (int DisplayIndex, string Abbreviation) section = _sections[g.Key];
                int playerCount = g.First().PlayerCount;

                return new { section.DisplayIndex, Text = $"{section.Abbreviation} {playerCount}" };
            })
            .OrderBy(s => s.DisplayIndex)
            .Select(s => s.Text));
    }

    // Compares the canonical form, since a serialised instrumentation is whitespace-sensitive.
    public static bool SameStructure(string a, string b) => Normalise(a) == Normalise(b);

    private static string? Normalise(string json)
    {
        Instrumentation? instrumentation = InstrumentationJson.Deserialize(json);
        // Re-serialising yields one canonical text per instrumentation; a null result means any
        // two inputs that fail to deserialize compare as equal.
        return instrumentation is null ? null : InstrumentationJson.Serialize(instrumentation);
    }
}
