/*
 * Defines the file-naming settings as they are carried in a settings package: number styles, fixed
 * texts, separators and an ordered list of name components. The validator's file-naming summary
 * counts only Components. ArrText and OrchText use the same component shape but are not part of
 * that count.
 */
using rallezo.Domain.Entities;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class FileNamingSettingsDto
{
    public required FileNameNumberStyle SectionNumberStyle { get; init; }

    public required FileNameNumberStyle PlayerWithinOrchestraNumberStyle { get; init; }

    public required FileNameNumberStyle PlayerWithinSectionNumberStyle { get; init; }

    public required FileNameComponentDto ArrText { get; init; }

    public required FileNameComponentDto OrchText { get; init; }

    public required string DoublingText { get; init; }

    public required string InstrumentAndNumberSeparator { get; init; }

    public required int PlayerWithinOrchestraNumberStartNumber { get; init; }

    public required bool UseRomanPartNumbers { get; init; }

    public required string OverdubAbbreviation { get; init; }

    /// <summary>
    /// Each component has its own DisplayIndex, which is kept apart from its position in this list.
    /// </summary>
    public required IReadOnlyList<FileNameComponentDto> Components { get; init; }
}

public sealed class FileNameComponentDto
{
    public required Guid Id { get; init; }

    public required string Token { get; init; }

    public required string DisplayText { get; init; }

    public required int DisplayIndex { get; init; }

    public required bool IsPunctuation { get; init; }

    public required bool InUse { get; init; }
}
