using rallezo.Services.InstrumentationParsing.BuiltInSchemes;

namespace rallezo.Services.InstrumentationParsing.Shorthand;

/// <summary>
/// One catalogue ensemble with its typed slots and the concrete sections matched to them.
/// </summary>
/// <param name="CatalogueKey">The stable identity of the ensemble in the catalogue.</param>
/// <param name="Name">Display name.</param>
/// <param name="CanChoose">True when the ensemble offers shorthand choices.</param>
/// <param name="CanMatch">True when the ensemble can be the identity of a collection.</param>
/// <param name="Slots">Typed positions in document order.</param>
/// <param name="Matches">The concrete sections matched to the slots.</param>
public sealed record EnsembleShorthand(
    string CatalogueKey,
    string Name,
    bool CanChoose,
    bool CanMatch,
    IReadOnlyList<ShorthandSlot> Slots,
    IReadOnlyList<Guid> Matches)
{
    /// <summary>
    /// True when the ensemble has a name.
    /// </summary>
    public bool HasShorthand => Name != null;
}
