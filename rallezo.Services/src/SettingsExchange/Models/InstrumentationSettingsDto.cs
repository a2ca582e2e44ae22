/*
 * Carries the instrumentation parsing settings of a bundle: separator, bracket and doubling-symbol
 * lists, optional parsing schemes and ensemble shorthands, and the quick instrumentations that the
 * validator counts. Required lists must appear in the payload, and the optional ones default to
 * empty.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class InstrumentationSettingsDto
{
    public required IReadOnlyList<string> PrimaryInstrumentationSeparators { get; init; }
    public required IReadOnlyList<string> SecondaryInstrumentationSeparators { get; init; }
    public required IReadOnlyList<string> TertiaryInstrumentationSeparators { get; init; }
    public required IReadOnlyList<string> LeftBrackets { get; init; }
    public required IReadOnlyList<string> RightBrackets { get; init; }
    public required IReadOnlyList<string> DoublingSymbols { get; init; }
    public IReadOnlyList<ParsingSchemeDto> ParsingSchemes { get; init; } = [];
    public IReadOnlyList<EnsembleShorthandDto> EnsembleShorthands { get; init; } = [];
    public required IReadOnlyList<QuickInstrumentationDto> QuickInstrumentations { get; init; }
}

public sealed class EnsembleShorthandDto
{
    public required Guid EnsembleId { get; init; }
    public required string ShorthandKey { get; init; }
    public required string ShorthandMatches { get; init; }
}

/// <summary>
/// A scheme belongs to one ensemble. It has its own separator and bracket lists alongside the
/// global ones, an UsesSeparatorSettings flag, and an ordered list of segments.
/// </summary>
public sealed class ParsingSchemeDto
{
    public required Guid Id { get; init; }
    public required Guid EnsembleId { get; init; }
    public required string Name { get; init; }
    public required bool IsDefault { get; init; }
    public required bool UsesSeparatorSettings { get; init; }
    public required IReadOnlyList<string> PrimarySeparators { get; init; }
    public required IReadOnlyList<string> SecondarySeparators { get; init; }
    public required IReadOnlyList<string> TertiarySeparators { get; init; }
    public required IReadOnlyList<string> LeftBrackets { get; init; }
    public required IReadOnlyList<string> RightBrackets { get; init; }
    public required IReadOnlyList<ParsingSegmentDto> Segments { get; init; }
}

public sealed class ParsingSegmentDto
{
    /// <summary>
    /// Kind, Locator, Targets and Options are plain strings, so these records impose no format on
    /// them; Order is the only numeric field.
    /// </summary>
    public required int Order { get; init; }
    public required string Kind { get; init; }
    public required string Locator { get; init; }
    public required string Targets { get; init; }
    public string? Options { get; init; }
    public string? DoublingStyle { get; init; }
}

public sealed class QuickInstrumentationDto
{
    public required Guid Id { get; init; }
    /// <summary>
    /// When a bundle omits EnsembleId, the quick instrumentation falls back to the built-in
    /// symphony orchestra ensemble; an omitted Instrumentation falls back to an empty string.
    /// </summary>
    public Guid EnsembleId { get; init; } = BuiltInEnsembles.SymphonyOrchestraId;
    public required int DisplayIndex { get; init; }
    public required IReadOnlyDictionary<string, string> DisplayNames { get; init; }
    public required bool IsMandatory { get; init; }
    public required string Icon { get; init; }
    public required bool InUse { get; init; }
    public required bool IsEditable { get; init; }
    public string Instrumentation { get; init; } = "";
    public string? Structure { get; init; }
}
