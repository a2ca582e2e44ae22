using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>
/// Reads and writes the text of segments of one <see cref="SegmentKind"/>.
/// </summary>
public interface ISegmentKind
{
    SegmentKind Kind { get; }

    /// <summary>The allocations the segment's text gives.</summary>
    IReadOnlyList<SectionAllocation> Parse(string text, ParsingSegmentDefinition segment, InstrumentationParsingContext context);

    /// <summary>What the segment's absence from the text says, if anything.</summary>
    IReadOnlyList<SectionAllocation> ParseMissing(ParsingSegmentDefinition segment, InstrumentationParsingContext context);

    /// <summary>The segment's text for the allocations, or null when it writes nothing.</summary>
    string? Format(ParsingSegmentDefinition segment, IReadOnlyDictionary<Guid, SectionAllocation> allocations, InstrumentationParsingContext context);
}
