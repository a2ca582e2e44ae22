namespace rallezo.Services.InstrumentationParsing.Persistence;

/// <summary>
/// Loads the parsing scheme an ensemble writes its instrumentation with, and keeps the built-in
/// ensembles' schemes stored.
/// </summary>
public interface IInstrumentationParsingSchemeService
{
    /// <summary>
    /// The ensemble's scheme: the catalogue shorthand it chose, matched to its sections, else its
    /// stored default scheme; null when it has neither.
    /// </summary>
    Task<LoadedParsingScheme?> GetDefaultSchemeAsync(Guid ensembleId);

    /// <summary>
    /// A catalogue shorthand with its slots, in slot order, taken by the matched sections; an
    /// unmatched slot (<see cref="Guid.Empty"/>) takes no section.
    /// </summary>
    Task<LoadedParsingScheme?> LoadAsync(CatalogueShorthand shorthand, IReadOnlyList<Guid> matches, Guid ensembleId);

    /// <summary>
    /// Stores the built-in scheme of each built-in ensemble in the database that has no stored
    /// scheme yet.
    /// </summary>
    Task EnsureBuiltInSchemesAsync(CancellationToken cancellationToken);
}
