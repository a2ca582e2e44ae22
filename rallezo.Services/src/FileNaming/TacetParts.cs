/*
 * Builds comparable metadata for a part that already exists and decides whether a new tacet part
 * lands in the same slot. ExistingPart copies work, part and grid fields from an IFile into a
 * FileMetadataModel, and IsSamePart compares two such models. Arranger, orchestrator, edition,
 * instruments and the player's index within the orchestra are copied but never compared.
 */
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Metadata.Models;

namespace rallezo.Services.FileNaming;

/// <summary>
/// Helpers for matching Tacet parts against the parts that already exist.
/// A Tacet part is an instrument part that marks where an instrument rests
/// (tacet) and contains no notation.
/// </summary>
public static class TacetParts
{
    /// <summary>The apportionment-facing metadata of an already-allocated part.</summary>
    public static FileMetadataModel ExistingPart(IFile file)
    {
        // Null-conditional reads mean a file without WorkDetails gets null for every work field,
        // and one without SectionDetails gets a null section index, so such files still match each
        // other on those fields.
        return new FileMetadataModel
        {
            ComposerFirstName = file.WorkDetails?.ComposerFirstName,
            ComposerLastName = file.WorkDetails?.ComposerLastName,
            ArrangerFirstName = file.WorkDetails?.ArrangerFirstName,
            ArrangerLastName = file.WorkDetails?.ArrangerLastName,
            OrchestratorFirstName = file.WorkDetails?.OrchestratorFirstName,
            OrchestratorLastName = file.WorkDetails?.OrchestratorLastName,
            Title = file.WorkDetails?.Title,
            Edition = file.WorkDetails?.Edition,
            PartInstruments = file.PartInstruments,
            PartAbbreviations = file.PartAbbreviations,
            SectionWithinOrchestraIndex = file.SectionDetails?.SectionWithinOrchestraIndex,
            PlayerWithinOrchestraIndex = file.PlayerWithinOrchestraIndex,
            PlayerWithinSectionIndex = file.PlayerWithinSectionIndex,
            SectionId = FileSection.SectionId(file)
        };
    }

    /// <summary>
    /// Two parts fit the same slot of the score: the same title and composer,
    /// and the same place on the section/player grid. The instruments may
    /// differ.
    /// </summary>
    /// <remarks>
    /// The section is compared by its id when both parts have one, otherwise
    /// by its index within the orchestra.
    /// </remarks>
    public static bool IsSamePart(FileMetadataModel existing, FileMetadataModel tacet)
    {
        // Null strings and null indexes compare equal here, so two parts both lacking a title
        // still match. The id is used only when both ids are present: existing id 3 and tacet id 3
        // match even if their section indexes are 1 and 2, while id 3 against a null id falls back
        // to comparing the indexes.
        return existing.Title == tacet.Title
               && existing.ComposerFirstName == tacet.ComposerFirstName
               && existing.ComposerLastName == tacet.ComposerLastName
               && (existing.SectionId is { } slot && tacet.SectionId is { } tacetSlot
                   ? slot == tacetSlot
                   : existing.SectionWithinOrchestraIndex == tacet.SectionWithinOrchestraIndex)
               && existing.PlayerWithinSectionIndex == tacet.PlayerWithinSectionIndex;
    }
}
