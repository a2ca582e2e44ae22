/*
 * Turns one keyword vector segment into one player count per target and writes counts back as the
 * keyword, a bracket and a separator-joined list. Parse tries the forms in a fixed order (none
 * text, named pattern, default counts, then a split count list), and the first form that applies
 * decides the result. ParseMissing gives every target zero. Format reads each target's count from
 * the allocations and uses zero when one is absent.
 */
using System.Text.RegularExpressions;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Segments;

/// <summary>
/// A keyword vector holding one count per target. It accepts four forms: the none text, the named form,
/// the default counts (no bracket after the keyword), and a plain count vector. A long vector sums its
/// pieces per target.
/// </summary>
public sealed class StringsVectorSegment : ISegmentKind
{
    public SegmentKind Kind => SegmentKind.StringsVector;

    public IReadOnlyList<SectionAllocation> Parse(string text, ParsingSegmentDefinition segment, InstrumentationParsingContext context)
    {
        var options = Options(segment);
        var scheme = context.Scheme;
        var targets = segment.Targets;

        // The none text is searched for anywhere in the text, so it overrides any counts that are
        // also written.
        if (text.Contains(options.NoneText, StringComparison.Ordinal))
            return Allocate(targets, _ => 0);

        var named = NamedPattern(options).Match(text);
        if (named.Success)
        {
            var namedCounts = targets.Select((_, i) =>
            {
                // Group gN belongs to the N-th named token. A target past the end of the token
                // list finds no such group and counts 0.
                var token = named.Groups[$"g{i}"];

                // With tokens "a" and "b", the text Keyword[3a.b] gives g0 "3", which goes to
                // ShorthandCount.Read, and an empty g1, which counts 1.
                return token switch
                {
                    { Success: false } => 0,
                    { Value.Length: 0 } => 1,
                    _ => ShorthandCount.Read(token.Value)
                };
            }).ToArray();
            // If any named count is unreadable, the whole segment yields an empty list, never a
            // partial one.
            return namedCounts.Any(c => !c.HasValue) ? [] : Allocate(targets, i => namedCounts[i]!.Value);
        }

        // Only the text from the last keyword onward is examined. Without a keyword, the whole
        // text is used.
        var keywordIndex = text.LastIndexOf(options.Keyword, StringComparison.OrdinalIgnoreCase);
        var window = keywordIndex < 0 ? text : text[keywordIndex..];
        // With no left bracket, the default counts apply, and targets past the defaults list get
        // 0.
        if (window.IndexOfAny(scheme.LeftBracketCharacters.ToCharArray()) < 0)
            return Allocate(targets, i => i < options.DefaultCounts.Count ? options.DefaultCounts[i] : 0);

        var segmentText = window.Replace(options.Keyword, "", StringComparison.OrdinalIgnoreCase);
        segmentText = BracketText.Remove(segmentText, scheme.LeftBracketCharacters + scheme.RightBracketCharacters);
        // Secondary and tertiary separators split alike. StringSplitOptions.None keeps empty
        // pieces, so "1,,2" yields three pieces.
        var pieces = segmentText.Split(scheme.SecondarySeparators.Concat(scheme.TertiarySeparators).ToArray(), StringSplitOptions.None);

        // a long vector with as many pieces as there are long targets parses one piece per target
        var longTargets = options.LongTargets;
        // The long form needs exactly one piece per long target and more pieces than there are
        // targets.
        if (longTargets is not null && pieces.Length == longTargets.Count && pieces.Length > targets.Count)
            return SumLong(longTargets, pieces);

        // Too many pieces for the plain form rejects the segment.
        if (pieces.Length > targets.Count)
            return [];

        // missing trailing pieces count as zero; unreadable pieces are skipped
        var result = new List<SectionAllocation>();
        for (var i = 0; i < targets.Count; i++)
        {
            if (i >= pieces.Length)
            {
                result.Add(new SectionAllocation(targets[i], 0, null));
                continue;
            }

            // A piece that fails TryParse adds nothing, so the result can hold fewer entries than
            // there are targets.
            if (ShorthandCount.TryParse(pieces[i], out var count))
                result.Add(new SectionAllocation(targets[i], count, null));
        }

        return result;
    }

    public IReadOnlyList<SectionAllocation> ParseMissing(ParsingSegmentDefinition segment, InstrumentationParsingContext context) =>
        Allocate(segment.Targets, _ => 0);

    public string Format(ParsingSegmentDefinition segment, IReadOnlyDictionary<Guid, SectionAllocation> allocations, InstrumentationParsingContext context)
    {
        var scheme = context.Scheme;
        var counts = segment.Targets.Select(t => allocations.GetValueOrDefault(t)?.PlayerCount ?? 0);

        // For counts 2, 0 and 1 with "[", "]" and ",", this writes Keyword[2,0,1].
        return Options(segment).Keyword + scheme.LeftBracket +
               string.Join(scheme.SecondarySeparator, counts) + scheme.RightBracket;
    }

    // targets repeated in a long vector accumulate their pieces; a target with an unreadable piece or a
    // sum above 999 is left out
    private static IReadOnlyList<SectionAllocation> SumLong(IReadOnlyList<Guid> longTargets, string[] pieces) =>
        longTargets.Select((target, i) => (Target: target, Count: ShorthandCount.Read(pieces[i])))
            .GroupBy(p => p.Target)
            .Where(g => g.All(p => p.Count.HasValue) && g.Sum(p => p.Count!.Value) <= ShorthandCount.Max)
            .Select(g => new SectionAllocation(g.Key, g.Sum(p => p.Count!.Value), null))
            .ToArray();

    private static IReadOnlyList<SectionAllocation> Allocate(IReadOnlyList<Guid> targets, Func<int, int> count) =>
        targets.Select((target, i) => new SectionAllocation(target, count(i), null)).ToArray();

    /// <summary>
    /// The named form: the keyword followed by one bracket that holds, per target, an optional count and
    /// the target's token, with the tokens joined by <c>.</c>. An absent token counts 0. A token with no
    /// count counts 1.
    /// </summary>
    private static Regex NamedPattern(StringsVectorOptions options)
    {
        var tokens = options.NamedTokens;
        // Each token becomes an optional group of digits, the escaped token and a literal dot
        // (which may be left out before the closing bracket, and is omitted after the last token), so
        // tokens may be left out but must keep their order. The brackets are a literal "[" and "]",
        // not the scheme's bracket sets.
        var groups = tokens.Select((token, i) =>
            $"(?:(?<g{i}>[0-9]*){Regex.Escape(token)}{(i < tokens.Count - 1 ? "(?:\\.|(?=\\]))" : "")})?");

        return new Regex(Regex.Escape(options.Keyword) + @"\[" + string.Concat(groups) + @"\]");
    }

    /// <summary>
    /// Every public method except ParseMissing calls this, so a segment with other options fails
    /// with InvalidOperationException.
    /// </summary>
    private static StringsVectorOptions Options(ParsingSegmentDefinition segment) =>
        segment.Options as StringsVectorOptions ??
        throw new InvalidOperationException("A strings vector segment needs StringsVectorOptions.");
}
