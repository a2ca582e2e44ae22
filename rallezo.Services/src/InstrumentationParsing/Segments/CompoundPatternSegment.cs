/*
 * Parses a segment region by trying compound regexes in order, and turns the first usable match
 * into one allocation per target; formatting goes back through a template picked by which targets
 * are non-zero. Parse first removes bracketed text. For each pattern, BuildRegex swaps the `{kN}`
 * placeholders for escaped keyword alternations, and CountFor reads each target's named group
 * `nN`. Format never looks at the patterns, only at the format rules. Options throws for any other
 * options type, so Parse and Format both require CompoundPatternOptions.
 */
using System.Text.RegularExpressions;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Segments;

/// <summary>
/// A whole segment region matched as one sentence: one or more <see cref="CompoundPattern"/>s,
/// tried in order until one matches. Each target's count comes from the pattern's named count
/// group for it; a target whose clause is in the pattern but has no written count is one, and a
/// target the pattern has no count group for is zero. The first matching pattern decides the counts.
/// </summary>
/// <remarks>
/// <para>
/// <b>Keywords are regex-escaped literally.</b> They contain <c>.</c> (<c>"pic."</c>) and would be
/// parsed as a regex wildcard, so every target's alternation is built with
/// <see cref="Regex.Escape(string)"/>.
/// </para>
/// </remarks>
public sealed class CompoundPatternSegment : ISegmentKind
{
	public SegmentKind Kind => SegmentKind.CompoundPattern;

	/// <inheritdoc/>
	/// <remarks>
	/// Selection is per-pattern, not one regex for the whole segment, so the order of the patterns
	/// matters: the first one that matches and yields a count for every target wins.
	/// </remarks>
	public IReadOnlyList<SectionAllocation> Parse(string text, ParsingSegmentDefinition segment, InstrumentationParsingContext context)
	{
		CompoundPatternOptions options = Options(segment);
		// Bracketed text is not part of the compound.
		text = BracketText.WithoutBracketed(text, context.Scheme.LeftBracketCharacters, context.Scheme.RightBracketCharacters);

		foreach (CompoundPattern pattern in options.Patterns)
		{
			// The regex is rebuilt for every pattern on every call, because its keywords come from
			// the context for this segment.
			Regex regex = BuildRegex(pattern.Pattern, segment, context);
			// Match finds the first occurrence anywhere in the text unless the pattern anchors
			// itself.
			Match match = regex.Match(text);
			if (!match.Success)
				continue;

			// The index pairs target i with group `n{i}`, so the order of the segment's targets
			// must agree with the group numbering in every pattern.
			int?[] counts = segment.Targets.Select((_, i) => CountFor(pattern.Pattern, match, i)).ToArray();
			if (counts.Any(c => c == null))
				continue;  // a captured count that doesn't read as a number

			// The check above guarantees every count is non-null here.
			return segment.Targets.Select((target, i) => new SectionAllocation(target, counts[i]!.Value)).ToArray();
		}

		// Empty when no pattern matches, or when every pattern that matches captured an unreadable
		// count.
		return [];
	}

	/// <summary>
	/// A missing segment allocates zero players to each of its targets.
	/// </summary>
	public IReadOnlyList<SectionAllocation> ParseMissing(ParsingSegmentDefinition segment, InstrumentationParsingContext context)
		=> segment.Targets.Select(t => new SectionAllocation(t, 0)).ToArray();

	public string? Format(ParsingSegmentDefinition segment, IReadOnlyDictionary<Guid, SectionAllocation> allocations, InstrumentationParsingContext context)
	{
		// A target with no allocation counts as zero.
		int[] counts = segment.Targets.Select(t => allocations.GetValueOrDefault(t)?.PlayerCount ?? 0).ToArray();
		int[] nonZero = Enumerable.Range(0, counts.Length).Where(i => counts[i] != 0).ToArray();
		if (nonZero.Length == 0)
			return null;

		// Example: counts [2,0,1] give nonZero [0,2], and a rule listing targets 2 and 0 in either
		// order applies, because its targets are sorted before comparing. The first such rule
		// wins.
		CompoundFormatRule? rule = Options(segment).FormatRules.FirstOrDefault(r => r.NonZeroTargets.Order().SequenceEqual(nonZero));
		// A combination no rule covers cannot be formatted and yields null, the same as an
		// all-zero segment.
		if (rule == null)
			return null;

		string result = rule.Template;
		for (int i = 0; i < counts.Length; i++)
		{
			// Example: with template `{n0?}fl`, a count of 1 writes `fl` and a count of 3 writes
			// `3fl`, while `{n0}` always writes the number.
			result = result
				.Replace("{n" + i + "?}", counts[i] == 1 ? "" : counts[i].ToString())
				.Replace("{n" + i + "}", counts[i].ToString());
		}

		return result;
	}

	/// <summary>
	/// A target's count from a match: the number in its named group <c>nN</c> when that group captured
	/// text, else 1 when the pattern has a count group for the target (a bare keyword) and 0 when it
	/// has none. Null when the captured text doesn't read as a count.
	/// </summary>
	private static int? CountFor(string pattern, Match match, int targetIndex)
	{
		Group group = match.Groups["n" + targetIndex];
		// An empty capture is treated like no capture, so a pattern such as `(?<n0>\d*)fl`
		// matching `fl` gives a count of one.
		if (group.Success && group.Value.Length > 0)
			return ShorthandCount.Read(group.Value);

		return pattern.Contains("(?<n" + targetIndex + ">", StringComparison.Ordinal) ? 1 : 0;  // a bare keyword is one
	}

	/// <summary>
	/// Substitutes each target's keyword set into the pattern's <c>{kN}</c> placeholders as an
	/// alternation of regex-escaped keywords, and builds the regex case-insensitively and
	/// culture-invariantly.
	/// </summary>
	internal static Regex BuildRegex(string pattern, ParsingSegmentDefinition segment, InstrumentationParsingContext context)
	{
		for (int i = 0; i < segment.Targets.Count; i++)
		{
			IReadOnlyList<string> keywords = context.KeywordsFor(segment, segment.Targets[i]);
			string alternation = keywords.Count == 0
				? "(?!)"                                                  // a target with no keywords matches nothing
				: "(?:" + string.Join("|", keywords.Select(Regex.Escape)) + ")";

			pattern = pattern.Replace("{k" + i + "}", alternation);
		}

		return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	}

	private static CompoundPatternOptions Options(ParsingSegmentDefinition segment)
		=> segment.Options as CompoundPatternOptions ?? throw new InvalidOperationException("A compound pattern segment needs CompoundPatternOptions.");
}
