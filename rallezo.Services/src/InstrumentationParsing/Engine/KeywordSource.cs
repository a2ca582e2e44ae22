namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>
/// One source of keywords for <see cref="SegmentLocator.Keyword"/>, tagged with a
/// <see cref="KeywordSourceKind"/> and the section it belongs to. Default
/// <see cref="MinLength"/> of 1 admits single-character keywords.
/// </summary>
public sealed record KeywordSource(
    KeywordSourceKind Kind,
    Guid SectionId,
    string? Literal = null,
    int MinLength = 1);
