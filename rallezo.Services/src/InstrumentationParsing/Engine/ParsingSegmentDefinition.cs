using rallezo.Services.InstrumentationParsing.Doubling;

namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>
/// One element of a parsing format definition: a <see cref="SegmentKind"/>, where its
/// payload is found (<see cref="Locator"/>), the catalogue targets the
/// payload belongs to, an optional option bag and an optional <see cref="DoublingStyle"/>.
/// </summary>
public sealed record ParsingSegmentDefinition(
    SegmentKind Kind,
    SegmentLocator Locator,
    IReadOnlyList<Guid> Targets,
    SegmentOptions? Options = null,
    DoublingStyleKind? DoublingStyle = null);
