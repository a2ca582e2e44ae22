using rallezo.Services.InstrumentationParsing.Engine;

namespace rallezo.Services.InstrumentationParsing.Segments;

/// <summary>
/// Options of an instrument-list segment: the lead section and its words, the text written for
/// an empty section, and the suffix written after a count.
/// </summary>
public sealed record InstrumentListOptions(
    Guid? LeadSectionId = null,
    IReadOnlyList<string>? LeadWords = null,
    string? NoneText = null,
    string? CountSuffix = null) : SegmentOptions;
