namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>
/// Where a keyword comes from: written in the scheme, or a section's own or its instruments'
/// abbreviations.
/// </summary>
public enum KeywordSourceKind
{
    Literal,
    SectionAbbreviations,
    InstrumentAbbreviations
}
