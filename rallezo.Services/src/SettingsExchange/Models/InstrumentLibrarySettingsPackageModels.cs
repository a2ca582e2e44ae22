/*
 * Defines the instrument library as carried in a settings package: three flat lists of families,
 * sections and instruments, linked by Guid ids rather than nested. Names and abbreviations are
 * lists of per-culture entries, each with an IsDefault flag. The validator's summary adds the
 * three list counts together. It does not check the id links, so nothing here guarantees that a
 * referenced family or section exists in the same package.
 */
namespace rallezo.Services.SettingsExchange.Models;

public sealed class InstrumentLibraryDto
{
    public required IReadOnlyList<FamilyDto> Families { get; init; }
    public required IReadOnlyList<SectionDto> Sections { get; init; }
    public required IReadOnlyList<InstrumentDto> Instruments { get; init; }
}

public sealed class FamilyDto
{
    public required Guid Id { get; init; }
    public required int DisplayIndex { get; init; }
    public required IReadOnlyList<LocalizedNameDto> Names { get; init; }
}

public sealed class SectionDto
{
    public required Guid Id { get; init; }
    /// <summary>
    /// Links the section to a family by id; the list order alone does not group sections.
    /// </summary>
    public required Guid FamilyId { get; init; }
    public required int SectionWithinOrchestraIndex { get; init; }
    public required int SectionDisplayIndex { get; init; }
    public required IReadOnlyList<LocalizedNameDto> Names { get; init; }
    public required IReadOnlyList<LocalizedAbbreviationDto> Abbreviations { get; init; }
}

public sealed class InstrumentDto
{
    public required Guid Id { get; init; }
    public required int DisplayIndex { get; init; }
    public required int Uic { get; init; }
    /// <summary>
    /// An instrument stores both its family id and its section id, so the two links are carried
    /// independently.
    /// </summary>
    public required Guid FamilyId { get; init; }
    public required Guid SectionId { get; init; }
    public required IReadOnlyList<LocalizedNameDto> Names { get; init; }
    public required IReadOnlyList<LocalizedAbbreviationDto> Abbreviations { get; init; }
}

public sealed class LocalizedNameDto
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Culture { get; init; }
    public required bool IsDefault { get; init; }
    public required bool IsPlural { get; init; }
}

/// <summary>
/// Unlike LocalizedNameDto, an abbreviation has no IsPlural flag.
/// </summary>
public sealed class LocalizedAbbreviationDto
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Culture { get; init; }
    public required bool IsDefault { get; init; }
}
