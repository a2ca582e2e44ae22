/*
 * Records where a segment's payload sits, either a capture-group index or a list of keyword
 * sources, with factories that fill only the fields each kind uses.
 */
namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>
/// Where a <see cref="SegmentKind"/>’s payload lives within its <see cref="ParsingSegmentDefinition"/>.
/// <para>
/// <see cref="LocatorKind.Positional"/> refers to capture group <see cref="GroupIndex"/>.
/// <see cref="LocatorKind.Keyword"/> refers to the keyword sources in <see cref="Keywords"/>.
/// </para>
/// </summary>
public sealed record SegmentLocator(
    LocatorKind Kind,
    int GroupIndex = 0,
    IReadOnlyList<KeywordSource>? Keywords = null)
{
    /// <summary>
    /// Keywords stays null for positional locators.
    /// </summary>
    public static SegmentLocator Positional(int groupIndex) => new(LocatorKind.Positional, groupIndex);

    /// <summary>
    /// GroupIndex stays 0 and the params array becomes Keywords directly.
    /// </summary>
    public static SegmentLocator Keyword(params KeywordSource[] keywords) => new(LocatorKind.Keyword, 0, keywords);
}
