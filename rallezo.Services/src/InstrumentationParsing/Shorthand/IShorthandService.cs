using rallezo.Services.InstrumentationParsing.Engine;

namespace rallezo.Services.InstrumentationParsing.Shorthand;

/// <summary>
/// An ensemble's choice of catalogue shorthand for writing its instrumentation, and trying text
/// with it.
/// </summary>
public interface IShorthandService
{
    /// <summary>The shorthands an ensemble can choose.</summary>
    IReadOnlyList<CatalogueShorthand> Catalogue { get; }

    /// <summary>The ensemble's shorthand: its chosen catalogue entry, else its own stored scheme.</summary>
    Task<EnsembleShorthand> GetForEnsembleAsync(Guid ensembleId);

    /// <summary>
    /// For each slot of the catalogue shorthand, in slot order, the ensemble's section that seems
    /// to fill it, or <see cref="Guid.Empty"/> when none does.
    /// </summary>
    Task<IReadOnlyList<ShorthandMatch>> SuggestMatchesAsync(string catalogueKey, Guid ensembleId);

    /// <summary>Chooses a catalogue shorthand (or none, with a null key) and its matches.</summary>
    Task SetAsync(Guid ensembleId, string? catalogueKey, IReadOnlyList<Guid> matches);

    /// <summary>The reading of sample text with a catalogue shorthand, or the ensemble's own scheme for a null key.</summary>
    Task<IReadOnlyList<ReadGroup>> TryAsync(Guid ensembleId, string? catalogueKey, IReadOnlyList<Guid> matches, string text);
}
