/*
 * Defines instrumentation settings for a settings package. These are several lists of separator,
 * bracket and doubling strings, plus quick instrumentation presets. The validator's summary counts
 * only QuickInstrumentations; the string lists do not affect it.
 */
using rallezo.Domain.Entities;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class InstrumentationSettingsDto
{
    public required IReadOnlyList<string> PrimaryInstrumentationSeparators { get; init; }

    public required IReadOnlyList<string> SecondaryInstrumentationSeparators { get; init; }

    public required IReadOnlyList<string> TertiaryInstrumentationSeparators { get; init; }

    public required IReadOnlyList<string> LeftBrackets { get; init; }

    public required IReadOnlyList<string> RightBrackets { get; init; }

    public required IReadOnlyList<string> DoublingSymbols { get; init; }

    public required IReadOnlyList<QuickInstrumentationDto> QuickInstrumentations { get; init; }
}

public sealed class QuickInstrumentationDto
{
    public required Guid Id { get; init; }

    public required int DisplayIndex { get; init; }

    /// <summary>
    /// Display names are keyed by string, so each key can hold only one display name.
    /// </summary>
    public required IReadOnlyDictionary<string, string> DisplayNames { get; init; }

    public required string Instrumentation { get; init; }

    public required bool IsMandatory { get; init; }

    public required string Icon { get; init; }

    public required bool InUse { get; init; }

    public required bool IsEditable { get; init; }
}
