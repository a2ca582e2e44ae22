/*
 * Reads a run of per-section terms split on the scheme's secondary separators. Each term is
 * matched by position to a target and gives a count, plus doublings taken from inside its brackets
 * and read by the segment's doubling style. Format reverses this with one term per target joined
 * by a single separator, so its output always has exactly as many terms as there are targets.
 */
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Segments;

/// <summary>
/// The count-vector segment: a run of sections, one <c>count[doublings]</c> term each, read by
/// position against the segment's targets. A target past the terms present allocates zero;
/// more terms than targets fails the segment. Formatting writes every target's term, zeros included.
/// </summary>
public sealed class CountVectorSegment : ISegmentKind
{
	public SegmentKind Kind => SegmentKind.CountVector;

	public IReadOnlyList<SectionAllocation> Parse(string text, ParsingSegmentDefinition segment, InstrumentationParsingContext context)
	{
		ParsingSchemeDefinition scheme = context.Scheme;
		Doubling.IDoublingStyle doublingStyle = context.DoublingStyleFor(segment);

		IReadOnlyList<Guid> targets = segment.Targets;
		// The scheme may list several secondary separators, and any of them splits terms when
		// parsing.
		IReadOnlyList<Tokenizing.TextPiece> terms = context.Tokenizer.Split(text, [.. scheme.SecondarySeparators]);

		// Extra terms have no section to go to, so the whole segment yields nothing rather than
		// dropping them.
		if (terms.Count > targets.Count)
			return [];

		List<SectionAllocation> result = [];

		for (int i = 0; i < targets.Count; i++)
		{
			if (i >= terms.Count)
			{
				// Example: with three targets, the text `2 1` gives counts 2, 1 and 0.
				result.Add(new SectionAllocation(targets[i], 0, []));  // No term: this section isn't addressed here.
				continue;
			}

			string term = terms[i].Text;

			// An unreadable count becomes 0 instead of failing the segment. Example: in `2(picc)`
			// the count is 2, and `picc` goes to the doubling style.
			int count = ShorthandCount.TryParse(BracketText.Before(term, scheme.LeftBracketCharacters), out int parsedCount) ? parsedCount : 0;
			string doublings = BracketText.Between(term, scheme.LeftBracketCharacters, scheme.RightBracketCharacters);

			result.Add(new SectionAllocation(targets[i], count, doublingStyle.Parse(doublings)));
		}

		return result;
	}

	/// <summary>
	/// A missing segment allocates zero players, with no doublings, to each target.
	/// </summary>
	public IReadOnlyList<SectionAllocation> ParseMissing(ParsingSegmentDefinition segment, InstrumentationParsingContext context)
		=> segment.Targets.Select(t => new SectionAllocation(t, 0, Array.Empty<PlayerSpec>())).ToArray();

	public string? Format(ParsingSegmentDefinition segment, IReadOnlyDictionary<Guid, SectionAllocation> allocations, InstrumentationParsingContext context)
	{
		ParsingSchemeDefinition scheme = context.Scheme;
		Doubling.IDoublingStyle doublingStyle = context.DoublingStyleFor(segment);

		// The doubling style's own brackets take precedence over the scheme's.
		string leftBracket = doublingStyle.PreferredLeftBracket ?? scheme.LeftBracket;
		string rightBracket = doublingStyle.PreferredRightBracket ?? scheme.RightBracket;

		IEnumerable<string> terms = segment.Targets.Select(target =>
		{
			SectionAllocation? allocation = allocations.GetValueOrDefault(target);

			int count = allocation?.PlayerCount ?? 0;
			// An allocation without a player list formats with no doublings.
			string doublings = allocation?.Players is { } p ? doublingStyle.Format(p) : "";

			// Doublings are written only for a non-zero count, so an empty section is always a
			// bare `0`.
			return doublings != "" && count != 0 ? $"{count}{leftBracket}{doublings}{rightBracket}" : $"{count}";
		});

		// Joins with the scheme's one preferred separator, even when parsing accepts several.
		return string.Join(scheme.SecondarySeparator, terms);
	}
}
