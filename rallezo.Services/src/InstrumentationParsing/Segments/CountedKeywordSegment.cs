/*
 * Handles a single-section segment written as an optional count followed by a keyword. Parse finds
 * the keyword through the context and reads the text before it as the count. Format writes the
 * count back, omitting a count of one and omitting the segment entirely when the count is zero.
 */
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Segments;

/// <summary>
/// A segment that is one section's keyword with its count written before it (<c>3tri</c>);
/// a keyword with no count is one.
/// </summary>
public sealed class CountedKeywordSegment : ISegmentKind
{
	public SegmentKind Kind => SegmentKind.CountedKeyword;

	public IReadOnlyList<SectionAllocation> Parse(string text, ParsingSegmentDefinition segment, InstrumentationParsingContext context)
	{
		Tokenizing.AbbreviationMatch? keyword = context.FindKeyword(text, segment);
		// When no keyword is found, the count is read from an empty string rather than from the
		// whole text.
		string before = keyword == null ? "" : text[..keyword.Index];
		int count = ShorthandCount.TryParse(before, out int parsed) ? parsed : 1;  // A keyword with no count is one.
		// Only the first target is used; any further targets are ignored.
		return [new SectionAllocation(segment.Targets[0], count)];
	}

	/// <summary>
	/// A missing segment allocates zero players to its section.
	/// </summary>
	public IReadOnlyList<SectionAllocation> ParseMissing(ParsingSegmentDefinition segment, InstrumentationParsingContext context)
		=> [new SectionAllocation(segment.Targets[0], 0)];

	public string? Format(ParsingSegmentDefinition segment, IReadOnlyDictionary<Guid, SectionAllocation> allocations, InstrumentationParsingContext context)
	{
		int count = allocations.GetValueOrDefault(segment.Targets[0])?.PlayerCount ?? 0;
		// With options of another type the keyword is empty, so a count of 3 formats as just `3`.
		string keyword = (segment.Options as CountedKeywordOptions)?.FormatKeyword ?? "";
		// Example: with keyword `tri`, counts 0, 1 and 4 give null, `tri` and `4tri`.
		return count switch
		{
			0 => null,
			1 => keyword,
			_ => $"{count}{keyword}",
		};
	}
}
