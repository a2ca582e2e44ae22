using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Doubling;

namespace rallezo.Services.Integrations;

/// <summary>
/// What a library search maps its instrumentation to: the ensemble and its doubling notation.
/// </summary>
public sealed record LibrarySearchContext(Guid EnsembleId, IDoublingStyle DoublingStyle)
{
    /// <summary>The symphony orchestra with the Daniels slash doublings.</summary>
    public static LibrarySearchContext Default { get; } =
        new(BuiltInEnsembles.SymphonyOrchestraId, new DanielsSlashDoublingStyle());
}
