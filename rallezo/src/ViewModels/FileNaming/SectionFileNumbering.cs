/*
 * Computes file numbers for one section by building players for every section of the ensemble, so
 * numbering that runs across sections matches the full file list. Group numbering is applied to
 * all built players before the requested section's players are picked out. Missing settings, or a
 * section not found among the built results, yield null.
 */
using System.Globalization;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.ViewModels.FileNaming;

public static class SectionFileNumbering
{
    /// <summary>
    /// Computes file numbers for players in the given section.
    /// Uses <see cref="PlayerBuilder.BuildBySection"/> (PlayerId-indexed, consistent with
    /// zip export and the file list) so file numbers match the exported filenames.
    /// Returns null if settings cannot be loaded or the section has no players list.
    /// </summary>
    public static SectionFileNumbers? Of(
        SectionModel section,
        IEnumerable<SectionModel> sections,
        PlayerBuildSettings? settings,
        FileNameGenerationSettings? generation,
        SectionGroupNumberingConfiguration? groupNumbering,
        int startNumber,
        CultureInfo culture,
        ISectionGroupNumberingService sectionGroupNumbering)
    {
        if (settings is null || generation is null)
        {
            return null;
        }

        IReadOnlyList<(SectionModel Section, IReadOnlyList<PlayerModel> Players)> sectionResults =
            PlayerBuilder.BuildBySection(sections, settings, startNumber, culture);

        // Apply group numbering across ALL section-group members in this ensemble.
        if (generation.UsesPlayerWithinSectionGroupNumber && groupNumbering is not null)
        {
            try
            {
                // OfType drops null entries, and Distinct keeps a player listed under several
                // sections from being passed twice. Apply receives the same player instances that
                // are looked up below.
                sectionGroupNumbering.Apply(
                    sectionResults.SelectMany(s => s.Players).OfType<PlayerModel>().Distinct().ToArray(),
                    groupNumbering);
            }
            catch (InvalidOperationException)
            {
                // Validation already happened during build; swallow defensively.
            }
        }

        // The match is by reference, so section must be an instance taken from sections. With no
        // match, FirstOrDefault yields a default tuple whose Players is null.
        IReadOnlyList<PlayerModel>? playerModels =
            sectionResults.FirstOrDefault(s => ReferenceEquals(s.Section, section)).Players;

        if (playerModels is not null)
        {
            // The generation settings' FileNumberOf is passed as a delegate that turns a player
            // into its file number.
            return new SectionFileNumbers(playerModels, generation.FileNumberOf);
        }

        return null;
    }
}
