/*
 * Carries the file-naming settings of a bundle: ensemble-wide defaults at the top level, one
 * FileNamingProfileDto per ensemble, section naming groups and the file-name components. Top-level
 * scalars are nullable so a bundle can omit them. Profile fields marked required must be present
 * for deserialization to succeed. The validator counts only Profiles in its summary.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class FileNamingSettingsDto
{
    /// <summary>
    /// Profiles and NamingGroups default to empty lists when omitted, so readers can iterate over
    /// them without a null check.
    /// </summary>
    public IReadOnlyList<FileNamingProfileDto> Profiles { get; init; } = [];
    public IReadOnlyList<SectionNamingGroupDto> NamingGroups { get; init; } = [];

    public FileNameComponentDto? ArrText { get; init; }
    public FileNameComponentDto? OrchText { get; init; }

    public FileNameNumberStyle? SectionNumberStyle { get; init; }
    public FileNameNumberStyle? PlayerWithinOrchestraNumberStyle { get; init; }
    public FileNameNumberStyle? PlayerWithinSectionNumberStyle { get; init; }

    public string? DoublingText { get; init; }
    public string? InstrumentAndNumberSeparator { get; init; }
    public int? PlayerWithinOrchestraNumberStartNumber { get; init; }
    public bool? UseRomanPartNumbers { get; init; }
    public string? OverdubAbbreviation { get; init; }

    public SubNumberStyle? SubNumberStyle { get; init; }
    public string? SubNumberSeparator { get; init; }
    public bool? SubNumberOverdubs { get; init; }
    public bool? SubNumberInPartName { get; init; }

    public CombinedPartNameStyle? CombinedPartNameStyle { get; init; }
    public bool? CombinedPartsSkipNumbers { get; init; }

    public SubNumberStyle? NameSubNumberStyle { get; init; }
    public string? NameSubNumberSeparator { get; init; }

    /// <summary>
    /// Unlike the lists above, Components is nullable, so an omitted component list stays
    /// distinguishable from an empty one.
    /// </summary>
    public IReadOnlyList<FileNameComponentDto>? Components { get; init; }
}

/// <summary>
/// A profile is tied to one ensemble by EnsembleId. Members marked required must be present, and
/// System.Text.Json rejects a payload that is missing any of them.
/// </summary>
public sealed class FileNamingProfileDto
{
    public required Guid EnsembleId { get; init; }
    public required string FileNameTemplate { get; init; }
    public bool FileNameTemplateNeedsReview { get; init; }

    public required FileNameNumberStyle SectionNumberStyle { get; init; }
    public required FileNameNumberStyle PlayerWithinOrchestraNumberStyle { get; init; }
    public required FileNameNumberStyle PlayerWithinSectionNumberStyle { get; init; }
    public required int PlayerWithinOrchestraNumberStartNumber { get; init; }
    public required string DoublingText { get; init; }
    public required string InstrumentAndNumberSeparator { get; init; }
    public required bool UseRomanPartNumbers { get; init; }
    public required string OverdubAbbreviation { get; init; }

    /// <summary>
    /// The sub-number, combined-part and name sub-number fields are optional here, so a profile can
    /// leave any of them unset.
    /// </summary>
    public SubNumberStyle? SubNumberStyle { get; init; }
    public string? SubNumberSeparator { get; init; }
    public bool? SubNumberOverdubs { get; init; }
    public bool? SubNumberInPartName { get; init; }

    public CombinedPartNameStyle? CombinedPartNameStyle { get; init; }
    public bool? CombinedPartsSkipNumbers { get; init; }

    public SubNumberStyle? NameSubNumberStyle { get; init; }
    public string? NameSubNumberSeparator { get; init; }

    public FileNameStyle? FileNameStyle { get; init; }
}

/// <summary>
/// Ties a named group, with its prefix, suffix and number style, to one ensemble and to the
/// sections listed in SectionIds; SectionIds defaults to empty when omitted.
/// </summary>
public sealed class SectionNamingGroupDto
{
    public required Guid Id { get; init; }
    public required Guid EnsembleId { get; init; }
    public required string Name { get; init; }
    public required int DisplayIndex { get; init; }
    public required string Prefix { get; init; }
    public required string Suffix { get; init; }
    public required FileNameNumberStyle NumberStyle { get; init; }
    public SubNumberStyle? SubNumberStyle { get; init; }
    public string? SubNumberSeparator { get; init; }
    public SubNumberStyle? NameSubNumberStyle { get; init; }
    public string? NameSubNumberSeparator { get; init; }
    public IReadOnlyList<Guid> SectionIds { get; init; } = [];
}

/// <summary>
/// Every member is required, so each component in a bundle must spell out its token, display text,
/// position and both flags.
/// </summary>
public sealed class FileNameComponentDto
{
    public required Guid Id { get; init; }
    public required string Token { get; init; }
    public required string DisplayText { get; init; }
    public required int DisplayIndex { get; init; }
    public required bool IsPunctuation { get; init; }
    public required bool InUse { get; init; }
}
