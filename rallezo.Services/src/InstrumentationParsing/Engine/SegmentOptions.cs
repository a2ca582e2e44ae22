namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>
/// Marker for the per-segment option bag. Concrete options ride as subtypes.
/// </summary>
public abstract record SegmentOptions;
