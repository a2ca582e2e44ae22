/*
 * Carries the instrument library of a bundle: ensembles, families, sections and instruments, each
 * with an Id and localized names, plus an optional default ensemble. Sections and instruments
 * refer to families by FamilyId, and instruments refer to sections through SectionId or
 * Memberships. The validator sums families, sections and instruments, and leaves ensembles out of
 * the count.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class InstrumentLibraryDto
{
    public Guid? DefaultEnsembleId { get; init; }
    public IReadOnlyList<EnsembleDto> Ensembles { get; init; } = [];
    public required IReadOnlyList<FamilyDto> Families { get; init; }
    public required IReadOnlyList<SectionDto> Sections { get; init; }
    public required IReadOnlyList<InstrumentDto> Instruments { get; init; }
}

public sealed class EnsembleDto
{
    public required Guid Id { get; init; }
    public required bool IsBuiltIn { get; init; }
    public required int DisplayIndex { get; init; }
    public required IReadOnlyDictionary<string, string> Names { get; init; }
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
    /// When these fields are omitted, a section falls back to the built-in symphony orchestra
    /// ensemble and to being enabled, so older bundles still load with those defaults.
    /// </summary>
    public Guid EnsembleId { get; init; } = BuiltInEnsembles.SymphonyOrchestraId;
    public SectionRole Role { get; init; }
    public SectionKind Kind { get; init; }
    public bool IsBuiltIn { get; init; }
    public bool IsEnabled { get; init; } = true;
    public required Guid FamilyId { get; init; }
    public required int SectionWithinOrchestraIndex { get; init; }
    public required int SectionDisplayIndex { get; init; }
    public required IReadOnlyList<LocalizedNameDto> Names { get; init; }
    public required IReadOnlyList<LocalizedAbbreviationDto> Abbreviations { get; init; }
}

public sealed class InstrumentDto
{
    public required Guid Id { get; init; }
    /// <summary>
    /// DisplayIndex and SectionId are left out of written JSON when null; on reading, a missing
    /// value stays null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? DisplayIndex { get; init; }
    public required int Uic { get; init; }
    public required Guid FamilyId { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Guid? SectionId { get; init; }
    /// <summary>
    /// Defaults to an empty list when omitted, so an instrument can have no memberships.
    /// </summary>
    public IReadOnlyList<InstrumentMembershipDto> Memberships { get; init; } = [];
    public required IReadOnlyList<LocalizedNameDto> Names { get; init; }
    public required IReadOnlyList<LocalizedAbbreviationDto> Abbreviations { get; init; }
}

public sealed class InstrumentMembershipDto
{
    public required Guid SectionId { get; init; }
    public bool IsBuiltIn { get; init; }
}

/// <summary>
/// Each localized name carries a culture string, a default flag and a plural flag. Abbreviations
/// below have the same shape without IsPlural.
/// </summary>
public sealed class LocalizedNameDto
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Culture { get; init; }
    public required bool IsDefault { get; init; }
    public required bool IsPlural { get; init; }
}

public sealed class LocalizedAbbreviationDto
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Culture { get; init; }
    public required bool IsDefault { get; init; }
}
